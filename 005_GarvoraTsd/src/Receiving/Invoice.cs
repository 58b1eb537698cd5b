using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// Состояние распознавания накладной
/// </summary>
public abstract record InvoiceStep
{
   private InvoiceStep() { }

   /// <summary>
   /// <para>Идёт загрузка и распознавание.</para>
   /// <para>Идёт загрузка и распознавание</para>
   /// </summary>
   public sealed record Working
   (
      /// <summary>
      /// <para>true — уже идёт распознавание на сервере; false — ещё загружаем фото.</para>
      /// <para>true — уже идёт распознавание на сервере; false — ещё загружаем фото</para>
      /// </summary>
      bool Recognizing,

      /// <summary>
      /// <para>Сколько строк уже распознано — подсказка для полоски прогресса.</para>
      /// <para>Сколько строк уже распознано — подсказка для полоски прогресса</para>
      /// </summary>
      int? LinesFound = null
   ) : InvoiceStep;

   /// <summary>
   /// <para>Распознано — перепроверяем строки.</para>
   /// <para>Распознано — перепроверяем строки</para>
   /// </summary>
   public sealed record Review(InvoiceResult Result) : InvoiceStep;

   /// <summary>
   /// <para>Распознавание не удалось; Timeout — вышли по таймауту, а не по ответу сервера.</para>
   /// <para>Распознавание не удалось; Timeout — вышли по таймауту, а не по ответу сервера</para>
   /// </summary>
   public sealed record Failed(string Reason, bool Timeout = false) : InvoiceStep;

   /// <summary>
   /// <para>Набор листов: снимки ещё не отправлены на распознавание.</para>
   /// </summary>
   public sealed record Pages : InvoiceStep;
}

/// <summary>
/// Набор фото до 10 листов, загрузка и распознавание. UI — любой.
/// Принимает операционный бэкенд: конкретный тип решает вызывающий.
/// </summary>
public sealed class InvoiceRecognition
{
   /// <summary>
   /// <para>Как часто опрашивать состояние распознавания. Статично: одно значение на процесс.</para>
   /// </summary>
   public static System.TimeSpan PollEvery { get; set; } = System.TimeSpan.FromMilliseconds(2500);

   /// <summary>
   /// <para>Сколько всего ждать результата распознавания. Статично: одно значение на процесс.</para>
   /// </summary>
   public static System.TimeSpan MaxWait { get; set; } = System.TimeSpan.FromMinutes(7);

   private IReceivingBackend _backend;
   private string _id;

   /// <summary>
   /// <para>Максимум листов в одной накладной.</para>
   /// </summary>
   public const int MaxPages = 10;

   /// <summary>
   /// Page order is upload order; the first uploaded page supplies FirstKey.
   /// </summary>
   private readonly List<InvoicePhoto> _pages;
   public InvoiceRecognition(IReceivingBackend backend, string recognitionId)
   {
      _backend = backend;

      _id = recognitionId;

      _pages = new List<InvoicePhoto>();
      Step = new InvoiceStep.Pages();
   }

   /// <summary>
   /// <para>Идентификатор распознавания на сервере.</para>
   /// </summary>
   public string RecognitionId => _id;

   /// <summary>
   /// <para>Снимки листов накладной.</para>
   /// </summary>
   public IReadOnlyList<InvoicePhoto> PagesList => _pages;

   /// <summary>
   /// <para>Состояние стадии загрузки и распознавания.</para>
   /// </summary>
   public InvoiceStep Step { get; private set; }

   /// <summary>
   /// <para>Ключ первого загруженного листа.</para>
   /// </summary>
   public string FirstKey { get; private set; }

   /// <summary>
   /// <para>Сигнал подписчику UI, когда меняется состояние накладной.</para>
   /// </summary>
   public event System.Action Changed;

   /// <summary>
   /// <para>Можно ли фоткать ещё: листов меньше MaxPages.</para>
   /// </summary>
   public bool CanAdd => _pages.Count < MaxPages;

   /// <summary>
   /// <para>Добавить снимок страницы.</para>
   /// <para>Добавляет лист, если места хватает; сбрасывает состояние в Pages.</para>
   /// </summary>
   public void AddPage(InvoicePhoto p)
   {
      // A page past MaxPages is silently dropped; no event fires and Step keeps its value.
      if (!CanAdd) return;
      _pages.Add(p);
      // Adding a page discards any earlier Review or Failed result, so a finished recognition must
      // be run again.
      Step = new InvoiceStep.Pages();
      Changed?.Invoke();
   }

   /// <summary>
   /// <para>Удалить последний добавленный снимок страницы</para>
   /// <para>Удаляет последний снимок страницы.</para>
   /// </summary>
   public void RemoveLastPage()
   {
      // Removing a page leaves Step unchanged, so a Review or Failed state stays visible until the
      // next AddPage or RecognizeAsync.
      if (_pages.Count == 0) return;
      _pages.RemoveAt(_pages.Count - 1);
      Changed?.Invoke();
   }

   private void Set(InvoiceStep s) { Step = s; Changed?.Invoke(); }

   /// <summary>
   /// <para>Загрузка снимков листов и запуск распознавания на сервере с ожиданием результата.</para>
   /// </summary>
   /// <param name="ct">
   /// <para>Токен отмены ожидания завершения задания на сервере.</para>
   /// </param>
   public async Task RecognizeAsync(CancellationToken ct = default)
   {
      // Нет фоток для загрузки и распознавания
      if (_pages.Count == 0) return;

      // Every upload is attempted before recognition starts; the first failed upload ends the run
      // with Failed and later pages are not sent.
      Set(new InvoiceStep.Working(Recognizing: false));

      // Ключи загруженных на сервер фоток
      var keys = new List<string>();

      foreach (var p in _pages.ToList())
      {
         var up = await _backend.UploadInvoicePhotoAsync(_id, p).ConfigureAwait(false);
         if (up is not TsdApiResult<string>.Ok ok)
         { Set(new InvoiceStep.Failed(TsdApiReason.Of(up))); return; }
         keys.Add(ok.Value);
      }
      // Set only after every upload succeeds; a failed upload leaves the value from the previous
      // run.
      FirstKey = keys.FirstOrDefault();

      // Keys are passed in page order, so the server sees pages in the order they were added.
      var r = await _backend.StartRecognitionAsync(_id, keys).ConfigureAwait(false);
      if (r is not TsdApiResult<bool>.Ok)
      { Set(new InvoiceStep.Failed(TsdApiReason.Of(r))); return; }

      Set(new InvoiceStep.Working(Recognizing: true));

      // The deadline is checked before each sleep, so with 7 minutes and 2.5 s polling there are
      // at most about 168 polls, and the last one can finish a little after the deadline.
      var deadline = System.DateTime.UtcNow + MaxWait;
      while (System.DateTime.UtcNow < deadline)
      {
         // Cancelling ct throws out of the delay, leaving Step at Working; uploads and server
         // calls themselves take no token.
         await Task.Delay(PollEvery, ct).ConfigureAwait(false);
         var g = await _backend.RecognitionAsync(_id).ConfigureAwait(false);
         switch (g)
         {
            case TsdApiResult<RecognitionState>.Ok { Value: RecognitionState.Done d }:
               Set(new InvoiceStep.Review(d.Result)); return;

            case TsdApiResult<RecognitionState>.Ok { Value: RecognitionState.Failed f }:
               Set(new InvoiceStep.Failed(f.Error)); return;

            // Running updates the progress hint and the loop continues; a state not matched by any
            // case is ignored and polling goes on.
            case TsdApiResult<RecognitionState>.Ok { Value: RecognitionState.Running run }:
               Set(new InvoiceStep.Working(Recognizing: true, LinesFound: run.LinesFound));
               break;

            // A transport or API failure while polling ends the run at once with no retry.
            case TsdApiResult<RecognitionState>.Failed fail:
               Set(new InvoiceStep.Failed(fail.Code)); return;
         }
      }
      // Reached only when the server never reported Done or Failed within MaxWait; Timeout lets
      // the UI tell this apart from a server refusal.
      Set(new InvoiceStep.Failed("timeout", Timeout: true));
   }
}
