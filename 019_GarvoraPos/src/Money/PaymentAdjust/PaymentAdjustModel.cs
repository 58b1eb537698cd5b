using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money.PaymentAdjust;

/*
 * PaymentAdjustModel — контракты payment-adjust flow.
 * §1 PosPaymentAdjustSettings — админ-тумблеры (CF.Adjust.*).
 * §3 AdjustTender — итоговая раскладка «план»; §4 AdjustRecord —
 *   одна строка подоп. чека/сторнирования; §5 AdjustKkt —
 *   снимок ККТ (ffd + OpenShift/PrintCorrectionItem); §6 AdjustOrder — заказ-носитель;
 *   §7 AdjustOperator — право оператора; §8 AdjustApprover — результат авторизатора.
 */

// --- 1) Настройки ------------------------------------------------------------

/// <summary>Админ-тумблеры payment-adjust (CF.Adjust.*).</summary>
public sealed record PosPaymentAdjustSettings
{
	/// <summary><c>CF.Adjust.Enabled</c>; дефолт <b>false</b>.</summary>
	public bool Enabled { get; init; }

	/// <summary><c>CF.Adjust.WindowDays</c>; дефолт <b>1</b> (только сегодня).</summary>
	public int WindowDays { get; init; } = 1;

	/// <summary><c>CF.Adjust.PinAlways</c>; дефолт <b>true</b>.</summary>
	public bool PinAlways { get; init; } = true;

	/// <summary><c>CF.Adjust.AllowManualCardToCash</c>; дефолт <b>false</b>.</summary>
	public bool AllowManualCardToCash { get; init; }

	/// <summary><c>CF.Adjust.Reasons</c> — допустимые причины; дефолт — все из <see cref="PosPaymentAdjust.AllReasons"/>.</summary>
	public IReadOnlyList<string> Reasons { get; init; } = PosPaymentAdjust.AllReasons;
}

// --- 3..8) Данные flow -------------------------------------------------------

/// <summary>
/// AdjustTender — одна строка итоговой раскладки «план».
/// </summary>
/// <param name="Method">Метод оплаты.</param>
/// <param name="Amount">Сумма строки.</param>
/// <param name="TransactionId">Id транзакции (например, RRN).</param>
public sealed record AdjustTender(string Method, double Amount, string? TransactionId = null);

/// <summary>
/// AdjustRecord — одна строка подчинённого чека/сторнирования.
/// </summary>
public sealed record AdjustRecord(
	string FromMethod, double FromAmount,
	string ToMethod, double ToAmount,
	string? Id = null, string? OpId = null);

/// <summary>
/// AdjustKkt — снимок полей ККТ.
/// </summary>
/// <param name="Ffd">Версия ФФД ККТ.</param>
/// <param name="ShiftOpen">OpenShift — открывалась ли смена.</param>
/// <param name="CorrectionItems">PrintCorrectionItem — состав чека-коррекции печатается на самой ККТ.</param>
public sealed record AdjustKkt(string? Ffd = null, bool ShiftOpen = false, bool CorrectionItems = false);

/// <summary>
/// AdjustOrder — заказ-носитель payment-flow.
/// </summary>
public sealed record AdjustOrder
{
	/// <summary>Дата оплаты «ГГГГ-ММ-ДД».</summary>
	public required string PaidDate { get; init; }

	/// <summary>Id смены.</summary>
	public string? ShiftId { get; init; }

	/// <summary>Открывалась ли смена.</summary>
	public bool ShiftOpen { get; init; }

	/// <summary>Знак фискализации ФП.</summary>
	public string? Fp { get; init; }

	/// <summary>Раскладка «план» исходного чека.</summary>
	public IReadOnlyList<AdjustTender> Tenders { get; init; } = Array.Empty<AdjustTender>();

	/// <summary>Уже внесённые подоп. чеком строки; пусто — «ни разу не менялся».</summary>
	public IReadOnlyList<AdjustRecord> Adjustments { get; init; } = Array.Empty<AdjustRecord>();

	/// <summary>Заказ возвращён.</summary>
	public bool Refunded { get; init; }

	/// <summary>Есть маркированные товары.</summary>
	public bool HasMarked { get; init; }
}

/// <summary>AdjustOperator — право оператора на payment-adjust.</summary>
public sealed record AdjustOperator(string Sub, bool CanAdjustPayment);

/// <summary>
/// AdjustApprover — результат авторизатора.
/// </summary>
public sealed record AdjustApprover(string Sub, bool CanApprove = true);
