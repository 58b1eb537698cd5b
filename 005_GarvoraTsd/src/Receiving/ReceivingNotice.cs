namespace Garvora.Tsd.Receiving;

/// <summary>Сообщение приёмки: текст и класс звука.</summary>
public sealed record ReceivingNotice(String Text, TsdScanEventClass Event);
