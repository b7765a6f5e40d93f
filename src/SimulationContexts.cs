using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 단위를 표현하는 클래스입니다.
/// </summary>
public partial class SimulationUnitBrief : ObservableObject
{
    [ObservableProperty]
    private Type? _type;

    [ObservableProperty]
    private string _name = "-";

    [ObservableProperty]
    private ISimulationUnit? _simulationUnit;

    [ObservableProperty]
    private string _event = "-";

    [ObservableProperty]
    private object? _lastSample;
}

/// <summary>
/// 시뮬레이션 메시지 단위를 표현하는 클래스입니다.
/// </summary>
public partial class SimulatedMessageBrief : ObservableObject
{
    [ObservableProperty]
    private Type? _type;

    [ObservableProperty]
    private string _name = "-";

    [ObservableProperty]
    private string _event = "-";

    [ObservableProperty]
    private int _domain;

    [ObservableProperty]
    private object? _sample;
}

/// <summary>
/// 시뮬레이션 메시지 그룹단위를 표현하는 클래스입니다.
/// </summary>
public partial class SimulatedMessageGroup : ObservableObject
{
    [ObservableProperty]
    private Type? _type;

    [ObservableProperty]
    private string _name = "-";

    /// <summary>
    /// -1 means no group entry is selected.
    /// </summary>
    [ObservableProperty]
    private int groupSelectedIdx = -1;

    /// <summary>
    /// Gets a fact messages fetched from type.
    /// </summary>
    public Dictionary<int, SimulatedMessageBrief> Briefs { get; } = [];
}

/// <summary>
/// 시뮬레이션 컨트롤에 대한 인터페이스를 구현 합니다.
/// </summary>
public partial class SimulatorContext : ObservableObject
{
    /// <summary>
    /// SimulatorContext 유형의 속성을 초기화 합니다
    /// </summary>
    /// <param name="engine">A simulation engine.</param>
    public SimulatorContext(ISimulationEngine engine)
    {
        Engine = engine;
    }

    [ObservableProperty]
    private ISimulationEngine _engine;

    [ObservableProperty]
    private bool _isAggregation;

    [ObservableProperty]
    private bool _isRunning;

    /// <summary>
    /// Called only when IsRunning actually changes, so setting the same value again never restarts
    /// or re-stops the engine.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        if (value)
        {
            Engine.SimulationStart();
        }
        else
        {
            Engine.SimulationStop();
        }

        // Runs after the engine call, so a subclass sees the engine already started or stopped; if
        // that call throws, this hook is skipped.
        DoRunningChanged(value);
    }

    [ObservableProperty]
    private bool _isSimulation;

    /// <summary>
    /// Only units currently in Engine.SimulationUnits receive the flag; units added later keep
    /// their own value.
    /// </summary>
    partial void OnIsSimulationChanged(bool value)
    {
        foreach (var item in Engine.SimulationUnits)
        {
            item.SimulationOn = value;
        }
    }

    [ObservableProperty]
    private string _status = "";

    protected virtual void DoRunningChanged(bool value)
    {
    }
}
