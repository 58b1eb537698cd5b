/*
 * Holds the labels for the floor tab and plan view, one set per language, and For maps a language
 * tag to its set. Each set fills the record's six positional fields in order: Scheme, List,
 * NotOnScheme, EmptyHall, OrdersOfTable and Back. OrdersOfTable holds a {0} placeholder that the
 * caller fills with the table name. English comes from the parameter defaults.
 */
namespace Garvora.Pos.Taking;

/// <summary>
/// Подписи вкладки зала и схемы. Язык выбирается по коду; «ge» читается как «ka»,
/// неизвестный язык — английский.
/// </summary>
public sealed record PosTableFloorTexts(
    string Scheme = "Floor plan",
    string List   = "List",
    string NotOnScheme = "Not on the plan",
    string EmptyHall   = "There are no tables on this hall's plan yet. Draw them in the admin panel: “Floor plan”.",
    string OrdersOfTable = "Open bills at table {0}",
    string Back = "Back")
{
    /// <summary>
    /// The default instance, built only from the parameter defaults. It is the fallback for any
    /// code missing from Table, including "en" itself.
    /// </summary>
    public static readonly PosTableFloorTexts En = new();

    /// <summary>
    /// Keyed by the lowercase primary language subtag. Each entry must keep the record's positional
    /// order, or labels land in the wrong fields.
    /// </summary>
    private static readonly Dictionary<string, PosTableFloorTexts> Table = new()
    {
        ["ru"] = new("Схема", "Список", "Нет на схеме", "На плане этого зала нет столов. Нарисуйте их в админке: «Схема зала».", "Счета стола {0}", "Назад"),
        ["ka"] = new("სქემა", "სია", "სქემაზე არ არის", "ამ დარბაზის გეგმაზე მაგიდები ჯერ არ არის. დახატეთ ისინი ადმინ-პანელში: „დარბაზის სქემა“.", "მაგიდა {0}-ის ღია ანგარიშები", "უკან"),
        ["tr"] = new("Kat planı", "Liste", "Planda yok", "Bu salonun planında henüz masa yok. Yönetim panelinde çizin: “Salon planı”.", "{0} masasının açık hesapları", "Geri"),
        ["es"] = new("Plano", "Lista", "No está en el plano", "El plano de esta sala aún no tiene mesas. Dibújelas en el panel de administración: «Plano de sala».", "Cuentas abiertas de la mesa {0}", "Atrás"),
        ["pt"] = new("Planta", "Lista", "Fora da planta", "A planta deste salão ainda não tem mesas. Desenhe-as no painel de administração: «Planta do salão».", "Contas abertas da mesa {0}", "Voltar"),
        ["de"] = new("Raumplan", "Liste", "Nicht im Plan", "Auf dem Plan dieses Raums gibt es noch keine Tische. Zeichnen Sie sie in der Verwaltung: „Raumplan“.", "Offene Rechnungen an Tisch {0}", "Zurück"),
        ["fr"] = new("Plan de salle", "Liste", "Absentes du plan", "Le plan de cette salle n’a pas encore de tables. Dessinez-les dans l’administration : « Plan de salle ».", "Additions ouvertes de la table {0}", "Retour"),
        ["it"] = new("Piantina", "Elenco", "Non in piantina", "La piantina di questa sala non ha ancora tavoli. Disegnali nel pannello di amministrazione: «Piantina della sala».", "Conti aperti del tavolo {0}", "Indietro"),
        ["pl"] = new("Plan sali", "Lista", "Poza planem", "Na planie tej sali nie ma jeszcze stolików. Narysuj je w panelu administracyjnym: „Plan sali”.", "Otwarte rachunki stolika {0}", "Wstecz"),
        ["uk"] = new("Схема", "Список", "Немає на схемі", "На плані цієї зали ще немає столів. Намалюйте їх в адмінці: «Схема зали».", "Рахунки столу {0}", "Назад"),
        ["hy"] = new("Սխեմա", "Ցանկ", "Սխեմայում չկա", "Այս սրահի հատակագծում դեռ սեղաններ չկան։ Գծեք դրանք ադմինկայում՝ «Սրահի սխեմա»։", "{0} սեղանի բաց հաշիվները", "Հետ"),
        ["az"] = new("Sxem", "Siyahı", "Sxemdə yoxdur", "Bu zalın planında hələ masa yoxdur. Onları admin paneldə çəkin: «Zalın sxemi».", "{0} masasının açıq hesabları", "Geri"),
        ["kk"] = new("Сызба", "Тізім", "Сызбада жоқ", "Бұл залдың жоспарында әлі үстел жоқ. Оларды әкімші панелінде салыңыз: «Зал сызбасы».", "{0} үстелінің ашық шоттары", "Артқа"),
        ["zh"] = new("平面图", "列表", "不在平面图上", "此大厅的平面图上还没有餐桌。请在管理后台“大厅平面图”中绘制。", "{0} 号桌的未结账单", "返回"),
        ["ar"] = new("المخطط", "القائمة", "ليست على المخطط", "لا توجد طاولات على مخطط هذه القاعة بعد. ارسمها في لوحة الإدارة: «مخطط القاعة».", "الحسابات المفتوحة للطاولة {0}", "رجوع"),
    };

    /// <summary>
    /// Only the part before the first "-" or "_" counts, so "pt-BR" and "zh_Hans" both resolve by
    /// their first subtag.
    /// </summary>
    public static PosTableFloorTexts For(string lang)
    {
        // A null tag is treated as "en", which has no entry and so yields En.
        var code = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
        // "ge" is read as "ka" before lookup. Any code not in Table, such as "nl", returns En.
        return Table.TryGetValue(code == "ge" ? "ka" : code, out var t) ? t : En;
    }
}
