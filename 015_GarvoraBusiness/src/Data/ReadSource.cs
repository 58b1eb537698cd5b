namespace Garvora.Business.Data;

/// <summary>Where a read was answered from.</summary>
public enum ReadSource { Cache, Network }
