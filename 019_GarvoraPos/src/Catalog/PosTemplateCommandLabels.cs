using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>Per-call FireCourse label from catalogue format.</summary>
public static class PosTemplateCommandLabels
{
    /// <summary>Per-call FireCourse label: <c>{n}</c> → the next course number; without one falls back to the bare <c>FireCourse</c>
    /// verb.</summary>
    public static string FireCourseLabel(this PosTemplateCommandTexts st, PosNextCourse? next)
        => next is null
            ? st.FireCourse
            : st.FireCourseN.Replace("{n}", next.Course.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
