/*
 * Holds the user-facing strings for the layaway screens as one immutable record and picks a set by
 * locale. Each property is init-only with a default text, so an instance built with an object
 * initializer or a `with` expression overrides only the strings it names and keeps the rest.
 * ForLocale reduces a locale tag to its language part, maps a few alternate codes, and looks the
 * result up in ByLocale, falling back to En. Fill can fill a placeholder such as {0}, one
 * placeholder per call.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Money.Layaway;
public sealed partial record PosLayawayTexts
{
	/// <summary>
	/// Built with no initializer, so it carries exactly the default texts declared on the
	/// properties below. ForLocale returns this instance whenever the locale key is not found.
	/// </summary>
	private static readonly PosLayawayTexts En = new PosLayawayTexts();

	/// <summary>
	/// Keyed by the normalized codes that ForLocale produces, so a key only matches if it is a
	/// lowercase language part with no region, such as "no" or "he". Being static, it is shared by
	/// every caller.
	/// </summary>
	private static readonly Dictionary<string, PosLayawayTexts> ByLocale = new Dictionary<string, PosLayawayTexts>();

	public string Command
	{
		get;
		init;
	} = "alıs";


	public string HintNew
	{
		get;
		init;
	} = "Ayırtma ekleyin";


	public string HintManage
	{
		get;
		init;
	} = "Ayırtma ara, ödeme al, iptal et";


	public string HintList
	{
		get;
		init;
	} = "Açık ayırtmaları listele, ödeme al";


	public string HintPartials
	{
		get;
		init;
	} = "Parçalı ayırtmalar";


	public string HintRuNoPrepay
	{
		get;
		init;
	} = "RU yasası: Ön ödemeli / parçalı ayırtma yasak";


	public string TitleNew
	{
		get;
		init;
	} = "Ayırtma ekle";


	public string TitleManage
	{
		get;
		init;
	} = "Ayırtma ara";


	public string TitleList
	{
		get;
		init;
	} = "Açık ayırtmalar";


	public string Intro
	{
		get;
		init;
	} = "Ayırtma: Kapora al, teslim süresine kadar ürünü bu kasaya ayır. Bakiye teslim anında ödenir — satış bu kasada açılır (SalesContext, addReserved). Müşteri bakiyeyi getirmezse iptal edilir; kapora vaktinden önce iade edilebilir, teslim sonrası birleşik ödemede.";


	public string TabTicket
	{
		get;
		init;
	} = "Fiş";


	public string TabList
	{
		get;
		init;
	} = "Açık ayırtmalar";


	public string CustomerName
	{
		get;
		init;
	} = "Müşteri Adı *";


	public string CustomerPhone
	{
		get;
		init;
	} = "Telefon";


	public string Until
	{
		get;
		init;
	} = "Teslim (ISO gg.aa.yyyy SS:dd)";


	public string UntilHint
	{
		get;
		init;
	} = "Son denetim teslim anı: 11.06.2026 15:00";


	public string Deposit
	{
		get;
		init;
	} = "Kapora *";


	public string DepositHint
	{
		get;
		init;
	} = "Teslim = toplam eşitse tam kapora, tam ödeme tek adım";


	public string Method
	{
		get;
		init;
	} = "Yöntem";


	public string Cash
	{
		get;
		init;
	} = "Nakit";


	public string Card
	{
		get;
		init;
	} = "Kart";


	public string Note
	{
		get;
		init;
	} = "Not (isteğe bağlı)";


	/// <summary>
	/// Takes two positional placeholders, {0} then {1}. The trailing newline is part of the value,
	/// so any text appended after it starts on a new line.
	/// </summary>
	public string Total
	{
		get;
		init;
	} = "{0} satır · Toplam {1}\n";


	public string Paid
	{
		get;
		init;
	} = "Ödenen {0}\n";


	public string Remaining
	{
		get;
		init;
	} = "Kalan {0} · teslim anında bu kasada";


	public string Create
	{
		get;
		init;
	} = "Kapora al ve ayırt";


	public string PayMore
	{
		get;
		init;
	} = "Ek ödeme";


	public string PayMoreHint
	{
		get;
		init;
	} = "Kart için terminalde ödeme kabul edin — bu tutar makineye gönderilir";


	/// <summary>
	/// Takes {0} and {1}; with Fill each one needs its own call, using the names "0" and "1".
	/// </summary>
	public string PayAmount
	{
		get;
		init;
	} = "Ödeme * (kalan {0} · kısmi en az {1})";


	public string PayConfirm
	{
		get;
		init;
	} = "Ödemeyi al";


	public string ChangeUntil
	{
		get;
		init;
	} = "Açık ayırtma — teslimi değiştir";


	public string SaveUntil
	{
		get;
		init;
	} = "Teslimi kaydet";


	public string Checkout
	{
		get;
		init;
	} = "Teslim et: bakiyeyi öde ve ürünü bu kasada teslim et";


	public string CheckoutHint
	{
		get;
		init;
	} = "Bakiye bu kasadaki aktif vardiyadan satıldığı için vardiya açık olmalı";


	public string Cancel
	{
		get;
		init;
	} = "Ayırtmayı iptal et";


	public string CancelReason
	{
		get;
		init;
	} = "İptal nedeni *";


	public string CancelConfirm
	{
		get;
		init;
	} = "Kapora müşteriye iade edilir (stok otomatik geri gelir). İptal edilsin mi?";


	public string CancelOk
	{
		get;
		init;
	} = "Evet, iptal et";


	public string Close
	{
		get;
		init;
	} = "Pencereyi kapat";


	public string Payments
	{
		get;
		init;
	} = "Ödemeler";


	public string RefundedMark
	{
		get;
		init;
	} = "İade";


	public string ListEmpty
	{
		get;
		init;
	} = "Açık ayırtma yok";


	public string ListOpen
	{
		get;
		init;
	} = "{0} açık ayırtma · en erken teslim başta";


	public string OpenAnother
	{
		get;
		init;
	} = "Bu kasada açık ayırtmalar (aynı müşteri için olabilir): {0}";


	public string NotCurrent
	{
		get;
		init;
	} = "Bu teslim alınmış veya iptal edilmiş — güncellendi: {0}";


	public string DaysLeft
	{
		get;
		init;
	} = "{0} gün kaldı";


	public string DueToday
	{
		get;
		init;
	} = "Bugün teslim";


	public string Overdue
	{
		get;
		init;
	} = "Süresi geçti — teslim edilmeli";


	public string Badge
	{
		get;
		init;
	} = "{0} ayırtma · bu kasada";


	/// <summary>
	/// HoldHeld, HoldShort, HoldUntracked and HoldFailed use the same two placeholders in the same
	/// order, so one set of arguments fits whichever of the four is chosen.
	/// </summary>
	public string HoldHeld
	{
		get;
		init;
	} = "{0}: ürün sayaçta ayrıldı (balance {1})";


	public string HoldShort
	{
		get;
		init;
	} = "{0}: ürün sayaçta yetersiz (balance {1})";


	public string HoldUntracked
	{
		get;
		init;
	} = "{0}: sayaçta izlenmiyor (balance {1})";


	public string HoldFailed
	{
		get;
		init;
	} = "{0}: sayaçta kilitlenemedi (balance {1})";


	public string ErrName
	{
		get;
		init;
	} = "Müşteri adı girin";


	public string ErrUntil
	{
		get;
		init;
	} = "Teslim anı girin (11.06.2026 15:00)";


	public string ErrUntilPast
	{
		get;
		init;
	} = "Teslim şimdiki anda veya sonrası olmalı";


	public string ErrUntilFar
	{
		get;
		init;
	} = "Teslim en fazla 90 gün sonra";


	public string ErrDeposit
	{
		get;
		init;
	} = "Kapora 0\'dan büyük olmalı";


	public string ErrDepositTooMuch
	{
		get;
		init;
	} = "Kapora toplamı aşamaz";


	public string ErrEmpty
	{
		get;
		init;
	} = "Sepet boş";


	public string ErrAmount
	{
		get;
		init;
	} = "Ödeme 0\'dan büyük olmalı";


	public string ErrAmountTooMuch
	{
		get;
		init;
	} = "Ödeme kalanı aşamaz";


	public string ErrShift
	{
		get;
		init;
	} = "Açık vardiya yok — ayırtma önce oluşturulamaz";


	public string ErrSave
	{
		get;
		init;
	} = "Ayırtma kaydedilemedi";


	public string ErrTraining
	{
		get;
		init;
	} = "Eğitim kasasında ayırtma oluşturulamaz";


	public string CreatedToast
	{
		get;
		init;
	} = "Ayırtma oluşturuldu: {0}";


	public string PaidToast
	{
		get;
		init;
	} = "Ödeme alındı: {0} — ürün bu kasada ayrıldı";


	public string UntilToast
	{
		get;
		init;
	} = "Teslim değiştirildi: {0}";


	public string CancelledToast
	{
		get;
		init;
	} = "Ayırtma iptal edildi: {0} — {1}";


	public string CardRefundHint
	{
		get;
		init;
	} = "Kartla alındı — kapora aynı kartla iade edilir";


	public string MovementFailed
	{
		get;
		init;
	} = "Kasa hareketi yazılamadı";


	public string FiscalUnsupported
	{
		get;
		init;
	} = "{0} cihazı tarafından desteklenmiyor — işlem iptal edildi.";


	public string FiscalFailed
	{
		get;
		init;
	} = "{0} cihazı hata verdi: {1} — işlem iptal edildi.";


	public string RegistryMissing
	{
		get;
		init;
	} = "Cihaz seçilmemiş";


	public string CancelGuard
	{
		get;
		init;
	} = "Kapora iadesi yazılamadı — stok geri verilmedi. Vardiyada kasa olmalı; cihaz açık değilse önce Ayarlar > Cihazlar > Test.";


	public string MovementLabel
	{
		get;
		init;
	} = "{0} · Ayırtma kapora alındı";


	public string RefundReason
	{
		get;
		init;
	} = "Ayırtma iptali: kapora iadesi";


	/// <summary>
	/// Never returns null: an unknown, empty or null locale yields En.
	/// </summary>
	public static PosLayawayTexts ForLocale(string locale)
	{
		string text = (locale ?? "").Trim().ToLowerInvariant().Split(new char[2] { '-', '_' })[0];
		// Maps alternate language codes onto the codes used as keys: "nb" to "no", "iw" to "he",
		// "in" to "id". So "iw-IL" is looked up as "he". Any other code passes through unchanged.
		string text2 = text switch
		{
			"nb" => "no",
			"iw" => "he",
			"in" => "id",
			_ => text,
		};
		PosLayawayTexts value;
		return ByLocale.TryGetValue(text2, out value) ? value : En;
	}

	/// <summary>
	/// Returns a new string with every occurrence of "{name}" in s replaced by value; s itself is
	/// not changed. Matching is ordinal, so the case must match exactly. Fill("Ödenen {0}\n", "0",
	/// "12,50") gives "Ödenen 12,50\n". If the name has no match, the text comes back unchanged.
	/// </summary>
	public static string Fill(string s, string name, string value)
	{
		return s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
	}
}
