/*
 * Kinds of log filter: by client IP address or by called function.
 */
using System.ComponentModel;

namespace Alnotor
{
    public enum LoggerFilterType
    {
        [Description(@"IP адрес")]
        IP,

        [Description(@"Вызываемая функция")]
        FUNCTION
    }
}
