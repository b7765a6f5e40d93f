using System;

namespace ElviLor.Enc.Net;

/// <summary>
/// 전송 채널 선택 옵션 정보를 표현합니다.
/// </summary>
public sealed class TransportOption
{
    /// <summary>
    /// 전송 객체를 초기화합니다.
    /// </summary>
    /// <param name="transport">채널 전송 객체.</param>
    /// <param name="channelType">선택된 채널 유형.</param>
    public TransportOption(ITransport transport, ChannelType channelType)
    {
        // Rejects a null transport at construction, so Transport never returns null.
        ArgumentNullException.ThrowIfNull(transport, nameof(transport));

        Transport = transport;
        ChannelType = channelType;
        // Fixed once from the enum name; an undefined ChannelType value shows as its number.
        DisplayName = channelType.ToString();
    }

    /// <summary>
    /// 전송 객체를 가져옵니다.
    /// </summary>
    public ITransport Transport { get; }

    /// <summary>
    /// 채널 전송 유형을 가져옵니다.
    /// </summary>
    public ChannelType ChannelType { get; }

    /// <summary>
    /// 표시 이름을 가져옵니다.
    /// </summary>
    public string DisplayName { get; }

    /// <inheritdoc/>
    public override string ToString() => DisplayName;
}
