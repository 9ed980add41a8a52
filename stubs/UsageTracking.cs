// Stand-in for SMART's usage tracking (UTAPI and libUsageTracking): no tracking service here, so an event is
// written to the log.
using System.Collections.Generic;
using SMARTInkBase;
using libUsageTracking;

namespace UTAPI
{
  public class Event
  {
    readonly UTEnum.Events _event;
    readonly UTEnum.Methods _method;
    readonly List<string> _params = new List<string>();

    public Event(UTEnum.Events ev, UTEnum.Methods method)
    {
      _event = ev;
      _method = method;
    }

    public void push(UTEnum.Params param, string value)
    {
      _params.Add(param + "=" + value);
    }

    public void log()
    {
      Logger.Log(LogLevel.INFO, "UTAPI:Event", "{0} {1} {2}", _event, _method, string.Join(", ", _params));
    }
  }
}

namespace libUsageTracking
{
  public static class UTEnum
  {
    public enum Events { Mouse_Mode_Stroke }
    public enum Methods { Start }
    public enum Params { AppName }
  }
}
