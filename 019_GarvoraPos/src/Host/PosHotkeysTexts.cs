/*
 * Supplies the register's keyboard-shortcut texts for the key list and the footer, with English as
 * the record's parameter defaults and one instance per other language in a static table. A caller
 * gets an instance from For, which reduces a culture code to its neutral language and falls back
 * to the English instance when no entry matches. ClosedFor then picks one of three footer
 * templates: no right when the key does not exist, empty ticket when there is nothing to act on
 * yet, and a plain "not available" otherwise. It replaces the literal "{key}" in the chosen
 * template with the key's name, using an ordinal comparison.
 */
using System;
using System.Collections.Generic;

// Register keyboard shortcuts: the texts of the key list and of the footer, one text per key,
// in each of the program's languages.

namespace Garvora.Pos.Host;

/// <summary>The texts of the register keyboard shortcuts, in the program's languages.</summary>
/// <param name="Title">Title of the key list.</param>
/// <param name="Action">Column: the action.</param>
/// <param name="Key">Column: the key.</param>
/// <param name="StepUp">+1 to the selected line.</param>
/// <param name="StepDown">−1 from the selected line.</param>
/// <param name="Remove">Remove the selected line.</param>
/// <param name="Quantity">Number + * = typed quantity.</param>
/// <param name="Esc">Esc: back.</param>
/// <param name="Enter">Enter: add in the search / send the ticket.</param>
/// <param name="AltBack">Alt+Left: back in a window.</param>
/// <param name="Help">[?]: this list of keys.</param>
/// <param name="Keypad">Register keypad.</param>
/// <param name="Closed">Footer — the key exists and the right is there, but it is not available
/// right now.</param>
/// <param name="ClosedNoRight">Footer — a key that does not exist / the role has no right.</param>
/// <param name="ClosedEmpty">Footer — exists and the right is there, but there is nothing to do
/// YET: the ticket is empty.</param>
/// <param name="LineMove">↑/↓ — move the selection between the ticket lines.</param>
/// <param name="Discount">[-%]: a discount on the whole ticket.</param>
public sealed record PosHotkeysTexts(
    string Title = "Keyboard shortcuts",
    string Action = "Action",
    string Key = "Key",
    string StepUp = "+1 to the selected (last) line",
    string StepDown = "−1 from the selected (last) line",
    string Remove = "Remove the selected (last) line",
    string Quantity = "type a number, then * — for the selected line or the next item",
    string Esc = "Back: clear the search, close the window",
    string Enter = "Add the highlighted item from the search; empty search — send the ticket",
    string AltBack = "Back in a window",
    string Help = "This list of keys",
    string Keypad = "Register keypad",
    string Closed = "{key} — not available right now",
    string ClosedNoRight = "{key} — not available on this register (rights or mode)",
    string ClosedEmpty = "{key} — add items to the ticket first",
    string LineMove = "Select the ticket line above / below",
    string Discount = "Discount on the ticket")
{
    /// <summary>The English texts, used when no table fits.</summary>
    public static readonly PosHotkeysTexts En = new();

    /// <summary>
    /// Each entry is built positionally, so its arguments must follow the record's parameter order:
    /// Title, Action, Key, StepUp, StepDown, Remove, Quantity, Esc, Enter, AltBack, Help, Keypad,
    /// Closed, ClosedNoRight, ClosedEmpty, LineMove, Discount. Every entry currently gives all
    /// seventeen, and any trailing argument left out would take its English default. The keys are
    /// lowercase two-letter codes matched by the dictionary's default case-sensitive comparer,
    /// which is why For lowercases its input first. There is no "en" key, so English is reached
    /// only through the fallback. The three footer templates must keep the literal "{key}" so that
    /// ClosedFor can fill it in.
    /// </summary>
    static readonly IReadOnlyDictionary<string, PosHotkeysTexts> Table = new Dictionary<string, PosHotkeysTexts>
    {
        ["ru"] = new("Горячие клавиши", "Действие", "Клавиша", "+1 к выбранной (последней) строке",
            "−1 у выбранной (последней) строки", "Удалить выбранную (последнюю) строку",
            "набрать число, затем * — выбранной строке или следующей позиции",
            "Назад: очистить поиск, закрыть окно",
            "Добавить выделенную позицию из поиска; поиск пуст — отправить чек",
            "Назад в окне", "Этот список клавиш", "Клавиатура кассы",
            "{key} — сейчас недоступно", "{key} — недоступно на этой кассе (права или режим)",
            "{key} — сначала добавьте позиции в чек", "Выбрать строку чека выше / ниже", "Скидка на чек"),
        ["ka"] = new("კლავიატურის მალსახმობები", "მოქმედება", "კლავიში", "+1 არჩეულ (ბოლო) სტრიქონს",
            "−1 არჩეულ (ბოლო) სტრიქონს", "არჩეული (ბოლო) სტრიქონის წაშლა",
            "აკრიფეთ რიცხვი, შემდეგ * — არჩეულ სტრიქონს ან შემდეგ პოზიციას",
            "უკან: ძიების გასუფთავება, ფანჯრის დახურვა",
            "ძიებიდან მონიშნული პოზიციის დამატება; ცარიელი ძიება — ჩეკის გაგზავნა",
            "უკან ფანჯარაში", "კლავიშების ეს სია", "სალაროს კლავიატურა",
            "{key} — ახლა მიუწვდომელია", "{key} — ამ სალაროზე მიუწვდომელია (უფლებები ან რეჟიმი)",
            "{key} — ჯერ დაამატეთ პოზიციები ჩეკში", "ჩეკის ზედა / ქვედა სტრიქონის არჩევა",
            "ფასდაკლება ჩეკზე"),
        ["tr"] = new("Klavye kısayolları", "İşlem", "Tuş", "Seçili (son) satıra +1",
            "Seçili (son) satırdan −1", "Seçili (son) satırı sil",
            "bir sayı yazın, sonra * — seçili satıra veya sonraki ürüne",
            "Geri: aramayı temizle, pencereyi kapat",
            "Aramada vurgulanan ürünü ekle; arama boşsa — fişi gönder", "Pencerede geri",
            "Bu tuş listesi", "Kasa tuş takımı",
            "{key} — şu anda kullanılamıyor", "{key} — bu kasada kullanılamıyor (yetki veya mod)",
            "{key} — önce fişe ürün ekleyin", "Fişte üstteki / alttaki satırı seç", "Fişe indirim"),
        ["es"] = new("Atajos de teclado", "Acción", "Tecla", "+1 a la línea seleccionada (última)",
            "−1 a la línea seleccionada (última)", "Eliminar la línea seleccionada (última)",
            "escriba un número y luego * — para la línea seleccionada o el siguiente producto",
            "Atrás: borrar la búsqueda, cerrar la ventana",
            "Añadir el producto resaltado de la búsqueda; búsqueda vacía — enviar el ticket",
            "Atrás en una ventana", "Esta lista de teclas", "Teclado de caja",
            "{key} — no disponible ahora", "{key} — no disponible en esta caja (permisos o modo)",
            "{key} — primero añada productos al ticket", "Seleccionar la línea del ticket de arriba / abajo", "Descuento en el ticket"),
        ["pt"] = new("Atalhos de teclado", "Ação", "Tecla", "+1 na linha selecionada (última)",
            "−1 na linha selecionada (última)", "Remover a linha selecionada (última)",
            "digite um número e depois * — para a linha selecionada ou o próximo item",
            "Voltar: limpar a busca, fechar a janela",
            "Adicionar o item destacado da busca; busca vazia — enviar o pedido",
            "Voltar numa janela", "Esta lista de teclas", "Teclado do caixa",
            "{key} — indisponível agora", "{key} — indisponível neste caixa (permissões ou modo)",
            "{key} — primeiro adicione itens ao pedido", "Selecionar a linha do pedido acima / abaixo", "Desconto no pedido"),
        ["de"] = new("Tastenkürzel", "Aktion", "Taste", "+1 für die gewählte (letzte) Zeile",
            "−1 für die gewählte (letzte) Zeile", "Gewählte (letzte) Zeile entfernen",
            "Zahl eingeben, dann * — für die gewählte Zeile oder den nächsten Artikel",
            "Zurück: Suche leeren, Fenster schließen",
            "Markierten Artikel aus der Suche hinzufügen; leere Suche — Bon senden",
            "Zurück im Fenster", "Diese Tastenliste", "Kassentastatur",
            "{key} — gerade nicht verfügbar", "{key} — an dieser Kasse nicht verfügbar (Rechte oder Modus)",
            "{key} — zuerst Artikel zum Bon hinzufügen", "Bonzeile darüber / darunter wählen", "Rabatt auf den Bon"),
        ["fr"] = new("Raccourcis clavier", "Action", "Touche", "+1 sur la ligne sélectionnée (dernière)",
            "−1 sur la ligne sélectionnée (dernière)", "Supprimer la ligne sélectionnée (dernière)",
            "tapez un nombre, puis * — pour la ligne sélectionnée ou l’article suivant",
            "Retour : vider la recherche, fermer la fenêtre",
            "Ajouter l’article surligné de la recherche ; recherche vide — envoyer le ticket",
            "Retour dans une fenêtre", "Cette liste de touches", "Clavier de caisse",
            "{key} — indisponible pour le moment", "{key} — indisponible sur cette caisse (droits ou mode)",
            "{key} — ajoutez d’abord des articles au ticket", "Sélectionner la ligne du ticket au-dessus / en dessous", "Remise sur le ticket"),
        ["it"] = new("Scorciatoie da tastiera", "Azione", "Tasto", "+1 alla riga selezionata (ultima)",
            "−1 alla riga selezionata (ultima)", "Rimuovi la riga selezionata (ultima)",
            "digita un numero, poi * — per la riga selezionata o l’articolo successivo",
            "Indietro: svuota la ricerca, chiudi la finestra",
            "Aggiungi l’articolo evidenziato dalla ricerca; ricerca vuota — invia lo scontrino",
            "Indietro in una finestra", "Questo elenco di tasti", "Tastiera di cassa",
            "{key} — non disponibile ora", "{key} — non disponibile su questa cassa (permessi o modalità)",
            "{key} — prima aggiungi articoli allo scontrino", "Seleziona la riga dello scontrino sopra / sotto", "Sconto sullo scontrino"),
        ["pl"] = new("Skróty klawiszowe", "Działanie", "Klawisz", "+1 do wybranej (ostatniej) pozycji",
            "−1 z wybranej (ostatniej) pozycji", "Usuń wybraną (ostatnią) pozycję",
            "wpisz liczbę, potem * — dla wybranej pozycji lub następnego produktu",
            "Wstecz: wyczyść wyszukiwanie, zamknij okno",
            "Dodaj podświetlony produkt z wyszukiwania; puste wyszukiwanie — wyślij rachunek",
            "Wstecz w oknie", "Ta lista klawiszy", "Klawiatura kasy",
            "{key} — teraz niedostępne", "{key} — niedostępne na tej kasie (uprawnienia lub tryb)",
            "{key} — najpierw dodaj pozycje do rachunku", "Wybierz pozycję rachunku powyżej / poniżej", "Rabat na rachunek"),
        ["uk"] = new("Гарячі клавіші", "Дія", "Клавіша", "+1 до вибраного (останнього) рядка",
            "−1 у вибраного (останнього) рядка", "Видалити вибраний (останній) рядок",
            "набрати число, потім * — вибраному рядку або наступній позиції",
            "Назад: очистити пошук, закрити вікно",
            "Додати виділену позицію з пошуку; пошук порожній — надіслати чек",
            "Назад у вікні", "Цей список клавіш", "Клавіатура каси",
            "{key} — зараз недоступно", "{key} — недоступно на цій касі (права або режим)",
            "{key} — спочатку додайте позиції в чек", "Вибрати рядок чека вище / нижче", "Знижка на чек"),
        ["hy"] = new("Ստեղնաշարի դյուրանցումներ", "Գործողություն", "Ստեղն", "+1 ընտրված (վերջին) տողին",
            "−1 ընտրված (վերջին) տողից", "Ջնջել ընտրված (վերջին) տողը",
            "մուտքագրեք թիվ, ապա * — ընտրված տողին կամ հաջորդ ապրանքին",
            "Հետ՝ մաքրել որոնումը, փակել պատուհանը",
            "Ավելացնել որոնման նշված ապրանքը; դատարկ որոնում — ուղարկել կտրոնը",
            "Հետ պատուհանում", "Ստեղների այս ցանկը", "Դրամարկղի ստեղնաշար",
            "{key} — հիմա հասանելի չէ", "{key} — այս դրամարկղում հասանելի չէ (իրավունքներ կամ ռեժիմ)",
            "{key} — նախ ավելացրեք ապրանքներ կտրոնին", "Ընտրել կտրոնի վերևի / ներքևի տողը", "Զեղչ կտրոնի վրա"),
        ["az"] = new("Klaviatura qısayolları", "Əməliyyat", "Düymə", "Seçilmiş (sonuncu) sətirə +1",
            "Seçilmiş (sonuncu) sətirdən −1", "Seçilmiş (sonuncu) sətiri sil",
            "rəqəm yazın, sonra * — seçilmiş sətirə və ya növbəti mövqeyə",
            "Geri: axtarışı təmizlə, pəncərəni bağla",
            "Axtarışda vurğulanan mövqeyi əlavə et; axtarış boşdursa — çeki göndər",
            "Pəncərədə geri", "Bu düymələr siyahısı", "Kassa klaviaturası",
            "{key} — hazırda əlçatan deyil", "{key} — bu kassada əlçatan deyil (hüquqlar və ya rejim)",
            "{key} — əvvəlcə çekə mövqe əlavə edin", "Çekdə yuxarıdakı / aşağıdakı sətiri seç", "Çekə endirim"),
        ["kk"] = new("Жылдам пернелер", "Әрекет", "Перне", "Таңдалған (соңғы) жолға +1",
            "Таңдалған (соңғы) жолдан −1", "Таңдалған (соңғы) жолды жою",
            "санды теріңіз, содан кейін * — таңдалған жолға немесе келесі позицияға",
            "Артқа: іздеуді тазалау, терезені жабу",
            "Іздеуде белгіленген позицияны қосу; іздеу бос болса — чекті жіберу",
            "Терезеде артқа", "Осы пернелер тізімі", "Касса пернетақтасы",
            "{key} — қазір қолжетімсіз", "{key} — бұл кассада қолжетімсіз (құқықтар немесе режим)",
            "{key} — алдымен чекке позиция қосыңыз", "Чектің жоғарғы / төменгі жолын таңдау", "Чекке жеңілдік"),
        ["zh"] = new("键盘快捷键", "操作", "按键", "所选（最后）行 +1",
            "所选（最后）行 −1", "删除所选（最后）行",
            "输入数字，再按 * —— 用于所选行或下一个商品",
            "返回：清空搜索、关闭窗口",
            "添加搜索中高亮的商品；搜索为空 —— 发送小票",
            "在窗口中返回", "本按键列表", "收银键盘",
            "{key} —— 暂不可用", "{key} —— 此收银台不可用（权限或模式）",
            "{key} —— 请先向小票添加商品", "选择小票上一行 / 下一行", "整单折扣"),
        ["ar"] = new("اختصارات لوحة المفاتيح", "الإجراء", "المفتاح", "+1 للسطر المحدد (الأخير)",
            "−1 من السطر المحدد (الأخير)", "حذف السطر المحدد (الأخير)",
            "اكتب رقمًا ثم * — للسطر المحدد أو للصنف التالي",
            "رجوع: مسح البحث وإغلاق النافذة",
            "إضافة الصنف المميز من البحث؛ البحث فارغ — إرسال الفاتورة",
            "رجوع داخل النافذة", "قائمة المفاتيح هذه", "لوحة مفاتيح الكاشير",
            "{key} — غير متاح الآن", "{key} — غير متاح على هذا الكاشير (الصلاحيات أو الوضع)",
            "{key} — أضف أصنافًا إلى الفاتورة أولًا", "تحديد سطر الفاتورة الأعلى / الأدنى", "خصم على الفاتورة"),
    };

    /// <summary>The texts for a culture (neutral language); no table — English.</summary>
    public static PosHotkeysTexts For(string lang)
    {
        // A null code is treated as "en". The code is cut at its first '-' or '_' and lowercased
        // with the invariant culture, so "pt-BR" and "PT_br" both become "pt", and "zh_Hans_CN"
        // becomes "zh". An empty string stays empty and, like "en" or any unlisted language, finds
        // no entry and returns En.
        var l = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
        // The culture code "ge" is looked up as "ka".
        return Table.TryGetValue(l == "ge" ? "ka" : l, out PosHotkeysTexts t) ? t : En;
    }

    /// <summary>The footer text for a key that is not available right now, with the reason:
    /// no right / nothing in the ticket yet / otherwise not available.</summary>
    public string ClosedFor(string key, bool exists, bool empty)
        => (!exists ? ClosedNoRight : empty ? ClosedEmpty : Closed).Replace("{key}", key, StringComparison.Ordinal);
}
