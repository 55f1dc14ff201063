/*
 * Logger settings contract: debug switches choosing whether request and response headers, bodies
 * and response body streams are logged, plus include and exclude filter lists.
 */
using System.Collections.Generic;

namespace Alnotor
{
    public interface ILoggerSettings
    {
        ILoggerDebugSettings DebugSettings { get; }
    }


    public interface ILoggerDebugSettings
    {
        bool LogRequestHeader { get; }
        
        bool LogRequestBody { get; }

        bool LogResponseHeader { get; }
        
        bool LogResponseBody { get; }
        
        bool LogResponseBodyStream { get; }

        List<LoggerFilterSettings> FilterInclude { get; }

        List<LoggerFilterSettings> FilterExclude { get; }
    }
}
