using System;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Объект для индификации записи, должно быть уникально или допускать перезапись, если записей несколько значения запроса будут переопределены
    /// </summary>
    public class IDField
    {
        /// <summary>
        /// Создает объект для индификации записи
        /// </summary>
        public IDField()
        {

        }
        /// <summary>
        /// Создает объект для индификации записи
        /// </summary>
        /// <param name="name">Имя поля</param>
        public IDField(string name)
        {
            FieldName = name;
            if(string.IsNullOrEmpty(FieldName))
            {
                FieldName = "ID";
                Value = 0;
            }
        }
        /// <summary>
        /// Создает объект для индификации записи
        /// </summary>
        /// <param name="fieldName">Имя поля</param>
        /// <param name="value">Значение</param>
        public IDField(string fieldName, object value)
        {
            FieldName = fieldName;
            Value = value;

            if (string.IsNullOrEmpty(FieldName))
                FieldName = "ID";
        }
        /// <summary>
        /// Название поля
        /// </summary>
        public string FieldName { get; private set; }

        /// <summary>
        /// Значение в пар поле-значение
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Сравнение по имени и значению
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is IDField
                &&
                ((IDField)obj).FieldName == FieldName)
            {
                if ((Value == null && ((IDField)obj).Value == null) || (Value != null && Value.Equals(((IDField)obj).Value)))
                    return true;
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Хэкш код для сравнения 
        /// </summary>
        public override int GetHashCode()
        {
            int code = FieldName.GetHashCode();
            if (Value != null)
                code = code ^ Value.GetHashCode();
            return code;
        }

        /// <summary>
        /// Для отладки
        /// </summary>
        public override string ToString()
        {
            return FieldName + "=" + (Value == null ? "null": Value).ToString();
        }
    }
}
