using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Taking
{
    // Язык гостя для заказа.
    public static partial class PosGuestLang
    {
        // BCP-47-ish: «en», «pt-BR», «zh-Hans». Мусорные коды отбрасываем.
        [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?$")]
        private static partial Regex LangRe();

        // Языки точки без основного; если их нет — языки переводов меню, по алфавиту.
        public static IReadOnlyList<string> Options(IEnumerable<string>? pointLangs, string? primary,
            IEnumerable<string>? menuTranslated = null)
        {
            // Codes that fail the pattern are dropped, and so are codes that count as the primary
            // language. The pattern wants a lowercase first subtag, so "EN" is dropped.
            bool MissPrimary(string l) => LangRe().IsMatch(l) && !ReceiptLang.SameLang(l, primary);
            // Distinct is ordinal, so "pt-BR" and "pt-br" both stay. The configured order is kept.
            var cfg = (pointLangs ?? []).OfType<string>().Distinct(StringComparer.Ordinal).Where(MissPrimary).ToList();
            // Any configured language at all suppresses the menu fallback.
            if (cfg.Count > 0) return cfg;
            var menu = (menuTranslated ?? []).OfType<string>().Distinct(StringComparer.Ordinal)
                .Where(MissPrimary).ToList();
            menu.Sort(StringComparer.Ordinal);
            return menu;
        }

        // Включённые языки точки; язык по умолчанию — первым, если его нет в списке.
        public static IReadOnlyList<string> PointLangs(IReadOnlyList<string>? enabled, string? defaultLanguage)
        {
            // A copy is made, so the caller's list is never changed by Insert.
            var ls = enabled is { Count: > 0 } ? enabled.ToList() : new List<string>();
            if (!string.IsNullOrWhiteSpace(defaultLanguage) && !ls.Contains(defaultLanguage))
                ls.Insert(0, defaultLanguage);
            return ls;
        }

        // Имя блюда на языке гостя: перевод, иначе базовое имя, если оно на этом языке.
        // Нечего показать (пусто или то же, что основное имя) — null.
        public static string? ItemName(IReadOnlyDictionary<string, string>? translations,
            string? nameLanguage, string? baseName, string? lang, string? primaryName)
        {
            if (string.IsNullOrEmpty(lang)) return null;
            // The base name is used only when nameLanguage equals lang exactly (ordinal).
            var line = (translations != null && translations.TryGetValue(lang, out var t) && !string.IsNullOrWhiteSpace(t))
                ? t
                : (nameLanguage == lang ? baseName ?? "" : "");
            var s = line.Trim();
            // A name equal to the primary name, ignoring case, is hidden.
            return s.Length > 0 && !string.Equals(s.ToLowerInvariant(), (primaryName ?? "").Trim().ToLowerInvariant(), StringComparison.Ordinal)
                ? s
                : null;
        }

        // Язык при смене заказа: запомненный для следующего заказа; выбор, сделанный без заказа,
        // переходит к первому открытому заказу; иначе — пусто.
        public static string OnOrderChange(IDictionary<string, string> byOrder,
            string? prevOrderId, string? nextOrderId, string current)
        {
            if (string.IsNullOrEmpty(nextOrderId)) return "";
            if (byOrder.TryGetValue(nextOrderId, out var picked) && picked.Length > 0) return picked;
            // Carry-over happens only when coming from no order with a non-empty pick. It is
            // stored, so the order keeps it later.
            if (!string.IsNullOrEmpty(prevOrderId) || current.Length == 0) return "";
            byOrder[nextOrderId] = current;
            return current;
        }

        // «EN + DE».
        public static string ShortLabel(string primary, string picked) =>
            picked.Length == 0 ? primary.ToUpperInvariant() : primary.ToUpperInvariant() + " + " + picked.ToUpperInvariant();
    }

    // Язык на заказ: уход со стола и возврат его не сбрасывает.
    public sealed class PosGuestLangState
    {
        readonly Dictionary<string, string> _byOrder = new(StringComparer.Ordinal);
        string? _order;
        string _picked = "";

        public string Picked(string? orderId, IReadOnlyCollection<string> options)
        {
            Sync(orderId);
            // A pick missing from options reads as empty, but _picked is kept.
            return options.Contains(_picked) ? _picked : "";
        }

        public void Pick(string? orderId, string lang)
        {
            Sync(orderId);
            _picked = lang;
            if (string.IsNullOrEmpty(orderId)) return;
            // An empty lang forgets the order's entry. A pick made with no order lives only in
            // _picked until Sync carries it over.
            if (lang.Length > 0) _byOrder[orderId] = lang;
            else _byOrder.Remove(orderId);
        }

        // Новый заказ: выбор сбрасывается.
        public void Reset() { _picked = ""; _order = null; }

        public void Sync(string? orderId)
        {
            // Empty and null ids mean the same "no order" state.
            if (string.IsNullOrEmpty(orderId)) orderId = null;
            if (orderId == _order) return;
            var prev = _order;
            _order = orderId;
            _picked = PosGuestLang.OnOrderChange(_byOrder, prev, orderId, _picked);
        }

        // Текущему заказу — текущий выбор, остальным — запомненный.
        public string? For(string? orderId)
        {
            if (string.IsNullOrEmpty(orderId)) return null;
            if (orderId == _order) return _picked.Length > 0 ? _picked : null;
            return _byOrder.TryGetValue(orderId, out var lang) && lang.Length > 0 ? lang : null;
        }
    }
}
