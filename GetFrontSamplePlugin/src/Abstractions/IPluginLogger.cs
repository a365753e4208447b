/*
 * Extends the shared logger service with format-string overloads at the info, warn and error
 * levels. Each level has one-, two- and three-argument forms plus a params array; C# overload
 * resolution prefers the fixed-argument forms, so calls with up to three arguments bind to them
 * without building an array.
 */
using Data.Abstractions;

namespace Get.Front.SamplePlugin.Abstractions;

internal interface IPluginLogger : ILoggerService
{
    void InfoFormat(string format, object arg);
    void InfoFormat(string format, object arg0, object arg1);
    void InfoFormat(string format, object arg0, object arg1, object arg2);
    void InfoFormat(string format, params object[] args);
    
    void WarnFormat(string format, object arg);
    void WarnFormat(string format, object arg0, object arg1);
    void WarnFormat(string format, object arg0, object arg1, object arg2);
    void WarnFormat(string format, params object[] args);
    
    void ErrorFormat(string format, object arg);
    void ErrorFormat(string format, object arg0, object arg1);
    void ErrorFormat(string format, object arg0, object arg1, object arg2);
    void ErrorFormat(string format, params object[] args);
}
