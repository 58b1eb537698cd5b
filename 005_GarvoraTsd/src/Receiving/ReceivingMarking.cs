using System.Collections.Generic;
using System.Threading.Tasks;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// <para>Расширение приёмки: раскрытие коробок и проверка маркировки. Без расширения коробки не раскладываются, маркировка не проверяется.</para>
/// </summary>
public interface IReceivingMarkingExtension
{
   /// <summary>
   /// <para>Раскрыть скан коробки в её содержимое (SSCC, товар, коды).</para>
   /// </summary>
   Task<ReceivingBox> ExpandBoxAsync(ScanClass scan);

   /// <summary>
   /// <para>Проверка маркировки при приёмке: причина отказа или null, если код принят. По умолчанию код принят.</para>
   /// </summary>
   public Task<string> CheckAsync(TsdProduct product, string code) => Task.FromResult<string>(null);

   /// <summary>
   /// Returns null when the code is accepted; any non-null cause from CheckAsync becomes a blocking
   /// MarkingTaken verdict.
   /// </summary>
   public async Task<ReceivingMarkingVerdict> VerdictAsync(TsdProduct product, ScanClass scan, string code)
   {
      string cause = await CheckAsync(product, code).ConfigureAwait(false);
      // The scan argument is not used here, and the verdict's Code stays null.
      return cause != null ? new(TsdScanEventClass.MarkingTaken, cause, true) : null;
   }
}

public sealed record ReceivingBox(string Sscc, string ProductId, IReadOnlyList<string> Codes, string Message = null, TsdScanEventClass Event = TsdScanEventClass.Ok);
public sealed record ReceivingMarkingVerdict(TsdScanEventClass Event, string Message, bool Block, string Code = null);

/// <summary>
/// Точка подключения расширения приёмки: Provider выбирает расширение по контексту операции, иначе берётся Extension. ExtensionFor — то, что спрашивает процессор.
/// </summary>
public static class ReceivingMarking
{
   /// <summary>
   /// Volatile so a reader sees a hook swapped by another thread without locking; Extension and
   /// Provider are read separately, not as one pair.
   /// </summary>
   public static volatile IReceivingMarkingExtension Extension;
   public static volatile System.Func<Garvora.Tsd.Shell.TsdOperationContext, IReceivingMarkingExtension> Provider;

   /// <summary>
   /// A Provider that returns null for a context falls back to Extension; if both are null there is
   /// no extension, so boxes are not expanded and marking is not checked.
   /// </summary>
   public static IReceivingMarkingExtension ExtensionFor(Garvora.Tsd.Shell.TsdOperationContext ctx) => Provider?.Invoke(ctx) ?? Extension;

}
