namespace Garvora.Sync;

/// <summary>Ключи доступа в локальной сети для владельца и точки.</summary>
public sealed record LanGrantKeys(
    string Iss,
    string OwnerId,
    string LocationId,
    IReadOnlyList<LanGrantKeys.Key> Keys)
{
    /// <summary>Без содержимого ключей — только их число.</summary>
    public override string ToString() => $"LanGrantKeys {{ Iss = {Iss}, OwnerId = {OwnerId}, LocationId = {LocationId}, Keys = {Keys.Count} }}";

    /// <summary>Ключ одного дня.</summary>
    public sealed record Key(
        string Id,
        string Day,
        byte[] Bytes)
    {
        /// <summary>Сравнение по содержимому байтов, а не по ссылке на массив.</summary>
        public bool Equals(Key? other) => other is not null && Id == other.Id && Day == other.Day && Bytes.AsSpan().SequenceEqual(other.Bytes);

        /// <inheritdoc />
        public override int GetHashCode() => HashCode.Combine(Id, Day);

        /// <summary>Без байтов ключа.</summary>
        public override string ToString() => $"LanGrantKeys.Key {{ Id = {Id}, Day = {Day} }}";
    }
}
