/*
 * Keeps the last label list shown in a field. Each button builds a whole new list from it and
 * hands that list to the repository's save. The field and the view take the new list once the save
 * has been reported.
 */
using System.IO;
using Garvora.Business.Data;
using Microsoft.Win32;
using Garvora.Business.Labels;

namespace Garvora.App.Business;

/// <summary>The labels tab: the dish labels of <see cref="LabelsRepository"/> (the defaults and the owner's own), a new
/// label added and a custom one removed, saved through the repository.</summary>
internal sealed class LabelsTab : TabPage
{
    private readonly LabelsRepository _labels;
    private IReadOnlyList<Label> _list = [];

    public LabelsTab(BusinessEnv env)
    {
        _labels = new LabelsRepository(env);
        var name = Field();
        Action("Add label", async () =>
        {
            if (string.IsNullOrWhiteSpace(name.Text)) return;
            // The id takes the first 8 hex digits of a fresh GUID (format N has no dashes). A
            // blank name adds nothing.
            await SaveAsync([.. _list, new Label { Id = "custom-" + Guid.NewGuid().ToString("N")[..8], Name = name.Text.Trim() }]);
        });
        Action("Icon…", async () =>
        {
            var pick = new OpenFileDialog { Filter = "Images|*.png;*.webp;*.jpg" };
            if (Selected<Label>() is not { } label || pick.ShowDialog() != true) return;
            // The extension goes in lower case without its dot, e.g. "Photo.PNG" gives "png".
            var key = await _labels.UploadLabelImageAsync(label.Id, await File.ReadAllBytesAsync(pick.FileName),
                Path.GetExtension(pick.FileName).TrimStart('.').ToLowerInvariant());
            await SaveAsync(_list.Select(l => l.Id == label.Id ? l with { Image = key } : l).ToList());
        });
        Action("Remove", async () =>
        {
            // A label that DefaultLabels counts as standard is never removed; only other ids are
            // filtered out of the list.
            if (Selected<Label>() is { } label && !DefaultLabels.IsStandard(label.Id)) await SaveAsync(_list.Where(l => l.Id != label.Id).ToList());
        });
    }

    protected override Task LoadAsync() => _labels.LoadAsync(s => Dispatcher.Invoke(() =>
    {
        _list = s.Value;
        Show(_list, l => l.Name);
    }));

    private async Task SaveAsync(IReadOnlyList<Label> labels)
    {
        Report(await _labels.SaveAsync(labels));
        _list = labels;
        Show(_list, l => l.Name);
    }
}
