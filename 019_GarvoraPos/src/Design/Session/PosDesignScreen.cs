using Garvora.Pos.Catalog;

namespace Garvora.Pos.Design.Session;

/// <summary>Экран, на котором рисуется программа.</summary>
/// <param name="Touch">Есть ли касание.</param>
/// <param name="DipPerMm">DIP на миллиметр; <c>null</c>, если неизвестно.</param>
/// <param name="SizeClass">Код класса размера, который выбрал <see cref="PosScreenSizeClass.Of"/>, или <c>null</c>.</param>
public sealed record PosDesignScreen(bool Touch, double? DipPerMm, string? SizeClass = null)
{
    /// <summary>Снимок окружения.</summary>
    /// <param name="probe">Снимок экрана.</param>
    /// <param name="touch">Есть ли касание.</param>
    public static PosDesignScreen Of(PosScreenProbe probe, bool touch)
        => new(touch, probe.DipPerMm, PosScreenSizeClass.Of(probe.DiagonalIn)?.Id);
}

/// <summary>Цель окна, по которой собирается конструктор.</summary>
/// <param name="Id">Код окна.</param>
/// <param name="WidthDip">Ширина цели в DP.</param>
/// <param name="HeightDip">Высота цели в DP.</param>
public readonly record struct PosDesignTarget(
    string Id, double WidthDip, double HeightDip);
