/*
 * Builds update records for a statistics table whose final field set depends on the record already
 * stored. A factory method fills the dictionary with the values a first insert would write and
 * supplies two closures. Aggregate feeds every field of the stored record to the first closure,
 * which saves flags and earlier values in captured variables, then runs the second closure once to
 * add, overwrite or remove fields based on them. Aggregate returns this same object, now edited,
 * so the update carries both the new reading and the stored history. The factories cover a running
 * maximum, averages and day, week and month counters.
 */
using System;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Описывает данные для хранения в таблице со связанной аггрегацией данных
    /// </summary>
    public class DictionaryAggregateData : IAggregateData
    {
        /// <summary>
        /// Called once per field of the stored record; the factories' versions only read values
        /// into captured variables.
        /// </summary>
        private Action<string,object> _act = null;
        private Action _onFinish = null;

        /// <summary>
        /// Создает данные для обновления таблицы
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="aggregate">Метод для аггрегации данных</param>
        /// <param name="onFinish">Вызов, после обработки данных</param>
        public DictionaryAggregateData(string table, Action<string,object> aggregate, Action onFinish = null)
        {
            Table = table;
            Dictionary = new Dictionary<string, object>();            
            // Fields is the same dictionary object, so Add and Remove calls made by the closures
            // change what callers enumerate.
            Fields = Dictionary;            
            _act = aggregate;
            Replace = false;
            _onFinish = onFinish;
        }

        /// <summary>
        /// Доступ к полям напрямую
        /// </summary>
        public Dictionary<string, object> Dictionary { get; }

        /// <summary>
        /// Описывает поле для определения уникальности записи
        /// </summary>
        public IDField Id { get; set; }

        /// <summary>
        /// Указавает поле и значение для внесения в таблицу
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> Fields { get; }

        /// <summary>
        /// Указывает таблицу в БД для обновления
        /// </summary>
        public string Table { get; private set; }

        /// <summary>
        /// Указывает, что значения будут перезаписаны для существующих значений
        /// </summary>
        public virtual bool Replace { get; set; }

        /// <summary>
        /// Добавляет обновляемое значение
        /// </summary>
        /// <param name="key">Название поля</param>
        /// <param name="value">Значение поля</param>
        public void Add(string key, object value)
        {
            // Overwrites an existing key instead of throwing, which lets the finish closures
            // replace the preset values.
            if (Dictionary.ContainsKey(key))
                Dictionary[key] = value;
            else
                Dictionary.Add(key, value);
        }

        /// <summary>
        /// Удаляет обновляемое значение
        /// </summary>
        /// <param name="key">Имя поля, которое нужно удалить</param>
        public void Remove(string key)
        {
            Dictionary.Remove(key);
        }

        /// <summary>
        /// Вызывает обработку данных
        /// </summary>
        /// <param name="lastData">Прошлые данные</param>
        /// <returns>Возвращает новый объект с измененными данными</returns>
        public IData Aggregate(IData lastData)
        {
            // The closures run only when a stored record with fields is passed; with null the
            // preset insert values are returned unchanged.
            if(lastData != null)
            {
                if(lastData.Fields != null)
                {
                    foreach(var field in lastData.Fields)
                    {
                        // An exception for one field is swallowed and the loop moves on, so one
                        // bad stored value does not stop the remaining fields from being read.
                        try
                        {
                            _act?.Invoke(field.Key,field.Value);
                        }
                        catch
                        { }
                    }
                    try
                    { 
                        _onFinish?.Invoke();
                    }
                    catch
                    { }
                }
            }

            // The same instance is returned, not a copy.
            return this;
        }

        /// <summary>
        /// Создает обновляемое значение MaxCounter
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <param name="group">Группа</param>
        /// <param name="curentInt">Значение</param>
        /// <param name="curentIntMax">Максимальное значение</param>
        /// <returns>Обновляемая запись</returns>
        public static IAggregateData CreateIntMaxCounter(string tableName, string group, int curentInt, int curentIntMax)
        {
            // The maximum written is never below the current value: for 7 with a passed max of 5,
            // 7 is used.
            if (curentInt > curentIntMax)
                curentIntMax = curentInt;

            DictionaryAggregateData data = null;
            bool remove = false;
            data = new DictionaryAggregateData(tableName,(k,v) =>
            {
                // Only an Int32 stored MaxValue is compared. Example: with a new max of 7, a
                // stored 9 marks removal, while a stored 6 lets MaxValue 7 be written.
                if(k == "MaxValue")
                {                   
                    if(v is Int32 && (Int32)v >= curentIntMax)
                    {
                        remove=true;
                    }
                }
            },() =>
            {
                // Removing both max fields leaves the stored maximum and its date out of this
                // update.
                if(remove)
                {
                    data.Remove("MaxValue");
                    data.Remove("MaxValueDate");
                }
            });

            data.Id = new IDField("Name", group);
            data.Add("Value", curentInt);
            // One timestamp feeds both dates, so the value and a new max carry the same time.
            var date = DateTime.Now;
            data.Add("ValueDate", date);
            data.Add("MaxValue", curentIntMax);
            data.Add("MaxValueDate", date);

            return data;
        }

        /// <summary>
        /// Создает обновляемое значение AVGCounter
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <param name="group">Группа</param>
        /// <param name="currentValue">Значение</param>
        /// <param name="currentValueMax">Максимальное значение</param>
        /// <returns>Обновляемая запись</returns>
        public static IAggregateData CreateDoubleAVGCounter(string tableName, string group, double currentValue, double currentValueMax)
        {
            if (currentValue > currentValueMax)
                currentValueMax = currentValue;
            DictionaryAggregateData data = null;
            bool removeMax = false;
            double prevAvg = 0;
            data = new DictionaryAggregateData(tableName, (k, v) =>
            {
                switch(k)
                {
                    case "MaxValue":
                        {
                            double max = Convert.ToDouble(v);
                            if (max - currentValueMax >= 0)
                            {
                                removeMax = true;
                            }
                        }
                        break;
                    case "AVG":
                        {
                            prevAvg = Convert.ToDouble(v);
                        }
                        break;
                }
            },() =>
            {
                if (removeMax)
                {
                    data.Remove("MaxValue");
                    data.Remove("MaxValueDate");
                }
                // A stored average of 0 or less counts as none, so the current value becomes the
                // average. Example: stored 4.0 and current 5.5 give Math.Round(4.75, 2) = 4.75.
                if(prevAvg > 0)
                {
                    var avg = Math.Round((prevAvg+currentValue)/2,2);
                    data.Add("AVG", avg);
                }
                else
                    data.Add("AVG", currentValue);
            });

            data.Id = new IDField("Name", group);
            data.Add("Value", currentValue);
            var date = DateTime.Now;
            data.Add("ValueDate", date);
            data.Add("MaxValue", currentValueMax);
            data.Add("MaxValueDate", date);
            // This preset 0 is written when Aggregate runs without a stored record, since the
            // finish closure then never runs.
            data.Add("AVG", 0);

            return data;
        }
        /// <summary>
        /// Создает обновляемое значение AVGCounter
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <param name="group">Группа</param>
        /// <param name="curentInt">Значение</param>
        /// <param name="curentIntMax">Максимальное значение</param>
        /// <returns>Обновляемая запись</returns>
        public static IAggregateData CreateIntAVGCounter(string tableName, string group, int curentInt, int curentIntMax)
        {
            if (curentInt > curentIntMax)
                curentIntMax = curentInt;
            DictionaryAggregateData data = null;
            bool removeMax = false;
            var prevAvg = 0;
            data = new DictionaryAggregateData(tableName, (k, v) =>
            {
                switch (k)
                {
                    case "MaxValue":
                        {
                            int max = Convert.ToInt32(v);
                            if (max - curentIntMax >= 0)
                            {
                                removeMax = true;
                            }
                        }
                        break;
                    case "AVG":
                        {
                            prevAvg = Convert.ToInt32(v);
                        }
                        break;
                }
            }, () =>
            {
                if (removeMax)
                {
                    data.Remove("MaxValue");
                    data.Remove("MaxValueDate");
                }
                if (prevAvg > 0)
                {
                    // Integer division truncates: a stored 5 and a current 8 give 6.
                    var avg = (prevAvg + curentInt)/2;
                    data.Add("AVG", avg);
                }
                else
                    data.Add("AVG", curentInt);
            });

            data.Id = new IDField("Name", group);
            data.Add("Value", curentInt);
            var date = DateTime.Now;
            data.Add("ValueDate", date);
            data.Add("MaxValue", curentIntMax);
            data.Add("MaxValueDate", date);
            data.Add("AVG", 0);
            return data;
        }

        /// <summary>
        /// Создает обновляемое значение количества событий в день
        /// </summary>
        /// <param name="tableName">Название таблицы</param>
        /// <param name="group">Группа</param>
        /// <param name="date">Значение даты и времени</param>
        /// <param name="replace">Значение Value должны быть перезаписаны</param>
        /// <param name="value">Значение для сохранения</param>
        /// <returns>Обновляемая запись</returns>
        public static IAggregateData CreatePerDayCounter(string tableName, string group, DateTime date, bool replace = false, Int32 value = 1)
        {
            // Three period keys are kept: the current culture's short date string for the day, the
            // year followed by -W and a week number for the week, and MM.yyyy for the month. A
            // stored key that differs from the new one marks that period as changed.
            string dayStr = date.ToShortDateString();
            bool changeDay = false;
            // The week number is taken from DateTime.Now rather than the date argument, using the
            // culture calendar with weeks starting on Monday and week one being the first with at
            // least four days.
            var week = System.Threading.Thread.CurrentThread.CurrentCulture.Calendar.GetWeekOfYear(DateTime.Now, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            // The week number is joined into the format string as digits, which the custom format
            // copies literally after the year.
            string weekStr = date.ToString("yyyy-W"+week);
            bool changeWeek = false;
            string monthStr = date.ToString("MM.yyyy");
            bool changeMonth = false;
            Int32 lastValue = 0;
            Int32 prevWeekAvg = 0;
            Int32 prevMonthAvg = 0;
            Int32 prevAvg = 0;
            DictionaryAggregateData data = null;
            data = new DictionaryAggregateData(tableName, (k, v) =>
            {
                switch (k)
                {
                    case "ValueDateTime":
                        // A missing or null stored key compares as an empty string, which also
                        // counts as a change.
                        if ((v?.ToString() ?? "") != dayStr)
                        {
                            changeDay = true;
                        }
                        break;
                    case "WeekValueDateTime":
                        if ((v?.ToString() ?? "") != weekStr)
                        {
                            changeWeek = true;
                        }
                        break;
                    case "MonthValueDateTime":
                        if ((v?.ToString() ?? "") != monthStr)
                        {
                            changeMonth = true;
                        }
                        break;
                    case "Value":
                        // Value and the week and month averages are read only when stored as
                        // Int32, otherwise they stay 0; AVG goes through Convert.ToInt32 instead.
                        if (v is Int32)
                        {
                            lastValue = (Int32)v;
                        }
                        break;
                    case "WeekAVGValue":
                        if (v is Int32)
                        {
                            prevWeekAvg = (Int32)v;
                        }
                        break;
                    case "MonthAVGValue":
                        if (v is Int32)
                        {
                            prevMonthAvg = (Int32)v;
                        }
                        break;
                    case "AVG":
                        {
                            prevAvg = Convert.ToInt32(v);
                        }
                        break;
                }
            },() =>
            {
                // Same day: the count grows by value, or is set to value when replace is true.
                // Example: stored 10 and value 1 give 11.
                if (!changeDay)
                {
                    if (replace)
                    {
                        data.Add("Value", value);
                    }
                    else
                        data.Add("Value", lastValue + value);
                    // Once a previous average exists, every field but Value is dropped so a
                    // same-day update changes only the count; with prevAvg 0 the preset zero
                    // averages and period keys stay in the update.
                    if (prevAvg != 0)
                    {
                        data.Remove("LastDayValue");
                        data.Remove("ValueDateTime");
                        data.Remove("AVG");
                        data.Remove("WeekAVGValue");
                        data.Remove("MonthAVGValue");
                        data.Remove("WeekValueDateTime");
                        data.Remove("MonthValueDateTime");
                    }
                } 
                else
                {
                    // New day: the stored Value becomes LastDayValue, the preset Value starts the
                    // new day, and the averages take in the previous day's count with truncating
                    // division. Example: stored Value 10 and AVG 6 give LastDayValue 10 and AVG 8.
                    data.Add("LastDayValue", lastValue);
                    var avg = 0;
                    if (prevAvg == 0)
                        avg = lastValue;
                    else
                        avg = (prevAvg + lastValue ) / 2;
                    data.Add("AVG", avg);
                    // Within the same week the week average is updated and the stored week key
                    // kept; if the week changed, the preset WeekAVGValue 0 and the new week key
                    // are written, restarting the week. The month block below works the same way.
                    if(!changeWeek)
                    {
                        if (prevWeekAvg == 0)
                        {
                            avg = lastValue;
                        }
                        else
                            avg = (prevWeekAvg+lastValue) / 2;
                        data.Add("WeekAVGValue", avg);
                        data.Remove("WeekValueDateTime");
                    }
                    if (!changeMonth)
                    {
                        if (prevMonthAvg == 0)
                        {
                            avg = lastValue;
                        }
                        else
                            avg = (prevMonthAvg + lastValue) / 2;
                        data.Add("MonthAVGValue", avg);
                        data.Remove("MonthValueDateTime");
                    }
                }
            });

            // These preset fields are what a first insert writes: the current period keys, Value
            // equal to value and every average at 0.
            data.Id = new IDField("Name", group);
            data.Add("ValueDateTime", dayStr);
            data.Add("Value", value);
            data.Add("LastDayValue", 0);
            data.Add("WeekValueDateTime", weekStr);
            data.Add("WeekAVGValue", 0);
            data.Add("MonthValueDateTime", monthStr);
            data.Add("MonthAVGValue", 0);
            data.Add("AVG", 0);

            return data;
        }
    }
}
