namespace Garvora.Orders.Pay;

/// The POS's local progress for an in-flight charge — presentation state, never the ledger.
/// A wire reply is stage information which Reduce records onto the progress.
public abstract record PaymentProgress
{
   /// <summary>
   /// The private constructor keeps the case set closed, so only the nested records can derive and
   /// a switch over them stays complete.
   /// </summary>
   private PaymentProgress() { }

   public sealed record Sending : PaymentProgress;

   public sealed record Failed(string Error) : PaymentProgress;

   public sealed record Done(
      double Total,
      double Tip,
      string Method,
      bool? ReceiptRecorded = null,
      string? FiscalText = null,
      bool? FiscalOk = null,
      Auth.Canon.CanonOutcome? Canon = null) : PaymentProgress;

   /// Folds a wire reply onto the progress (the POS's local stage record only; the fold on the
   /// server is authoritative). Pure: PaymentProgress in, PaymentProgress out.
   public static PaymentProgress Reduce(PaymentProgress current, PayStage stage)
   {
      PaymentProgress next;

      switch (stage)
      {
         case PayStage.Sending:
            next = new Sending();
            break;

         case PayStage.Failed a:
            next = new Failed(a.Error);
            break;

         case PayStage.Paid a:
            {
               // An existing Done is kept, so a repeated Paid never resets receipt or fiscal
               // results, and its total, tip and method win over the new stage.
               PaymentProgress.Done done = current as PaymentProgress.Done ?? new Done(a.Total, a.Tip, a.Method);
               // A Paid without a canon outcome keeps the one already recorded.
               next = done with { Canon = a.Canon ?? done.Canon };
               break;
            }

         case PayStage.Receipt a:
            // A receipt or fiscal stage that arrives before Paid leaves the progress unchanged and
            // is not replayed later.
            next = current is PaymentProgress.Done d ? d with { ReceiptRecorded = a.Recorded } : current;
            break;

         case PayStage.Fiscal a:
            next = current is PaymentProgress.Done f ? f with { FiscalText = a.Text, FiscalOk = a.Outcome?.Ok } : current;
            break;

         // Unknown stages leave the progress unchanged.
         default:
            next = current;
            break;
      }

      return next;
   }
}
