/*
 * Holds the string names used to identify the network UI views and the popup host type.
 */
namespace ElviLor.Enc.Net;

public static class NetUiViewNames
{
    public const string SimulatorView = "SimulatorView";
    public const string SimulatorPubView = "SimulatorPubView";
    public const string SimulatorSubView = "SimulatorSubView";
    public const string SimulationDataView = "SimulationDataView";
    public const string LoggingView = "LoggingView";
    public const string RecorderSettingView = "RecorderSettingView";
    public const string MonitoringView = "MonitoringView";
    public const string PopupHostType = "NetUiPopup";
}
