/*
 * Logging verbosity levels, ordered from fatal-only to debug, with each member carrying a
 * Description attribute text.
 */
using System.ComponentModel;

namespace Alnotor
{
    //Тип логирования по уровню

    public enum LevelLog
    {
        [Description("Только фатальные ошибки")]
        Fatal,
        
        [Description("Ошибки")]
        Error,
        
        [Description("Ошибки и предупреждения")]
        ErrorWarning,

        [Description("Ошибки, предупреждения и информационные сообщения")]
        All,
        
        [Description("Отладка (все сообщения)")]
        Debug,

    }

}
