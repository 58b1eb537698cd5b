/*
 * Checks how ScanClassifier turns raw text, with an optional symbology hint and options, into a
 * ScanClass with a kind and parsed fields, and how ScannerCheck builds a self-test report from a
 * ScanEvent. The cases cover check digits, weight barcodes, UPC-E expansion, marking codes with
 * missing or substituted separators, GS1 application identifiers, site labels, excise formats and
 * scanner timing. Marking, Gs, Crypto44 and ClassifyHid come from ScanJobTests, and ClassifyHid
 * classifies as keyboard-wedge input, which enables layout fixing and separator restoration.
 */
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Scan.Wizard;
using static Garvora.Tests.Scan.ScanJobTests;

namespace Garvora.Tests.Scan;

/// <summary>The classifier rules the classify and self-test jobs rest on.</summary>
public class ClassifierRuleTests
{
    [Fact]
    public void Bad_check_digit_is_invalid_only_when_the_symbology_says_ean()
    {
        // The EAN-13 check digit over 400638133393 is 1 (weighted sum 89, and 10−9 = 1), so a
        // final 2 fails. That makes the code Invalid only when the Ean13 symbology is given;
        // without a hint the text is just Unknown.
        var hinted = ScanClassifier.Classify("4006381333932", ScanSymbology.Ean13);
        Assert.Equal((ScanKind.Invalid, ScanKind.Ean, "check-digit"), (hinted.Kind, hinted.Like, hinted.Error));
        Assert.Equal(ScanKind.Unknown, ScanClassifier.Classify("4006381333932").Kind);
    }

    [Fact]
    public void Weight_barcodes_follow_prefixes_mode_check_digit_and_zero_value()
    {
        // 2212345012503 splits into prefix 22, PLU 12345 and value 01250, and its check digit 3 is
        // valid. In Price mode the value becomes PriceMinor 1250 and Grams stays null.
        var price = ScanClassifier.Classify("2212345012503", opts: new() { WeightMode = WeightBarcodeMode.Price });
        Assert.Equal((ScanKind.Weight, (int?)1250, (int?)null), (price.Kind, price.PriceMinor, price.Grams));

        // When the configured prefixes exclude 22, the same digits are read as an ordinary EAN-13.
        var otherPrefix = ScanClassifier.Classify("2212345012503", opts: new() { WeightPrefixes = ["27"] });
        Assert.Equal((ScanKind.Ean, "ean13"), (otherPrefix.Kind, otherPrefix.Format));

        // A weight-prefixed code is checked even without a symbology hint, so a wrong final digit
        // is reported as a check-digit error.
        Assert.Equal("check-digit", ScanClassifier.Classify("2212345012504").Error);
        // 2212345000005 has a valid check digit (sum 35, check 5), but its value field is 00000,
        // so it is rejected as a zero-value weight.
        Assert.Equal((ScanKind.Invalid, ScanKind.Weight, "zero-value"),
            ScanClassifier.Classify("2212345000005") is var z ? (z.Kind, z.Like, z.Error) : default);
    }

    [Fact]
    public void Upc_e_expands_only_under_its_symbology()
    {
        // With the UpcE hint, the eight digits expand to the 14-digit GTIN shown; without a hint,
        // eight digits with a valid check digit are read as EAN-8.
        var upce = ScanClassifier.Classify("01234565", ScanSymbology.UpcE);
        Assert.Equal((ScanKind.Ean, "upce", "00012345000065"), (upce.Kind, upce.Format, upce.Gtin));
        Assert.Equal("ean8", ScanClassifier.Classify("40170725").Format);
    }

    [Fact]
    public void Marking_without_group_separators_is_restored_and_without_crypto_is_incomplete()
    {
        // Removing every separator makes the classifier rebuild them, flagged by GsRestored true,
        // and the 44-character crypto tail still parses out whole.
        var flat = ClassifyHid(Marking.Replace(Gs.ToString(), ""));
        Assert.Equal((ScanKind.Marking, (bool?)true, Crypto44), (flat.Kind, flat.GsRestored, flat.Crypto));

        // The code stops after AI 91 with no AI 92 crypto group, so it is still a Marking but is
        // marked Incomplete.
        var noCrypto = ClassifyHid("0104006381333931" + "21" + "sN8Tq2bX4Lp0Z" + Gs + "91EE06");
        Assert.Equal((ScanKind.Marking, (bool?)true), (noCrypto.Kind, noCrypto.Incomplete));
    }

    [Fact]
    public void Gs_substitutes_scanner_prefix_and_russian_layout_are_normalised()
    {
        // A literal "<GS>" is accepted as a separator, so nothing counts as restored and
        // GsRestored stays null.
        var substituted = ClassifyHid(Marking.Replace(Gs.ToString(), "<GS>"));
        Assert.Equal((ScanKind.Marking, (bool?)null), (substituted.Kind, substituted.GsRestored));

        // The configured scanner prefix is stripped before classification, leaving a plain EAN-13.
        var prefixed = ScanClassifier.Classify("@@4006381333931", opts: new() { ScannerPrefix = "@@" });
        Assert.Equal(ScanKind.Ean, prefixed.Kind);

        // Wedge input typed under a Russian keyboard layout is mapped back to the session label.
        // The same text entered manually stays Unknown, so the mapping applies only to the Hid
        // source.
        var russian = ClassifyHid("ЕЫВЫЖые-7");
        Assert.Equal((ScanKind.Session, "st-7"), (russian.Kind, russian.SessionId));
        var manual = new ScanEvent("ЕЫВЫЖые-7", null, ScanSource.Manual, 0).Classify();
        Assert.Equal(ScanKind.Unknown, manual.Kind);
    }

    [Fact]
    public void Gs1_dates_counts_and_repeated_ais()
    {
        // Bracketed AIs are accepted. Day 00 in AI 17 resolves to the last day of that month,
        // including a leap February, and AI 30 fills Count.
        var bracketed = ScanClassifier.Classify("(01)04006381333931(17)240200(10)LOT7(30)12");
        Assert.Equal((ScanKind.Gs1, "2024-02-29", "LOT7", (long?)12), (bracketed.Kind, bracketed.Expiry, bracketed.Lot, bracketed.Count));
        // An expiry whose day does not exist in that month gives a null Expiry, not an error.
        Assert.Null(ScanClassifier.Classify("(01)04006381333931(17)240431").Expiry);

        // AI 10 appearing twice in one GS1-128 code is rejected as a gs1-format error.
        var repeated = ScanClassifier.Classify("0104006381333931" + "10AB" + Gs + "10CD", ScanSymbology.Gs1_128);
        Assert.Equal((ScanKind.Invalid, "gs1-format"), (repeated.Kind, repeated.Error));

        // AI 00 carries the 18-digit SSCC, AI 02 the contained GTIN and AI 37 the count.
        var sscc = ScanClassifier.Classify("00" + "123456789012345675" + "0204006381333931" + "3712");
        Assert.Equal((ScanKind.Sscc, "123456789012345675", "04006381333931", (long?)12), (sscc.Kind, sscc.Sscc, sscc.ContentGtin, sscc.Count));
    }

    [Fact]
    public void Labels_need_their_parts_and_cell_prefixes_apply()
    {
        // The place number is the part after the last colon, and everything between the label
        // prefix and that colon becomes the pick-list id.
        var place = ScanClassifier.Classify("TSDP:pl:9:12");
        Assert.Equal((ScanKind.Place, "pl:9", (int?)12), (place.Kind, place.PickListId, place.PlaceNo));
        Assert.Equal("label-format", ScanClassifier.Classify("TSDP:pl:012").Error);
        // A cell label that is missing its cell code is Invalid, but Like still reports Cell.
        Assert.Equal((ScanKind.Invalid, ScanKind.Cell), ScanClassifier.Classify("TSDC:WH1") is var c ? (c.Kind, c.Like) : default);

        // A configured cell prefix is stripped, and what remains is taken as the cell code.
        var prefixed = ScanClassifier.Classify("C-A-01", opts: new() { CellPrefixes = ["C-"] });
        Assert.Equal((ScanKind.Cell, "A-01"), (prefixed.Kind, prefixed.CellCode));
    }

    [Fact]
    public void Excise_and_tobacco_pack_formats()
    {
        // Forty digits are recognised as the digits40 excise format.
        var excise = ScanClassifier.Classify(new string('7', 40));
        Assert.Equal((ScanKind.Excise, "digits40"), (excise.Kind, excise.ExciseFormat));

        // A tobacco pack is read as a 14-digit GTIN, a dash-led serial, then MRP1 as the MRP and
        // the last four characters as the crypto.
        var pack = ScanClassifier.Classify("04006381333931" + "-AbC123" + "MRP1" + "cr+/");
        Assert.Equal((ScanKind.Marking, "tobacco-pack", "MRP1", "cr+/"), (pack.Kind, pack.MarkingFormat, pack.Mrp, pack.Crypto));
    }

    [Fact]
    public void Self_test_fails_non_marking_and_missing_crypto_and_flags_slow_keys_and_layout()
    {
        // HidTiming here is span, gap and length in the same order the wedge session reports it
        // (see the Type tests). An 80 ms gap between keys is flagged SpeedSlow with ms 80, and an
        // EAN fails the self-test because it is not a marking.
        var ean = ScannerCheck.Evaluate(new ScanEvent("4006381333931", null, ScanSource.Hid, 0) { HidTiming = new(400, 80, 13) });
        Assert.False(ean.Passed);
        Assert.Equal([CheckKind.Source, CheckKind.NotMarking, CheckKind.SpeedSlow], ean.Items.Select(i => i.Kind));
        Assert.Equal(80L, ean.Items[^1].Arg("ms"));

        // A camera-read marking with no crypto group fails the test and asks for separator setup.
        var incomplete = ScannerCheck.Evaluate(new ScanEvent("0104006381333931" + "21" + "sN8Tq2bX4Lp0Z" + Gs + "91EE06", null, ScanSource.Camera, 0));
        Assert.False(incomplete.Passed);
        Assert.True(incomplete.NeedsGsSetup);

        // A marking whose separators had to be rebuilt still passes, but carries a GsRestored
        // warning.
        var restored = ScannerCheck.Evaluate(new ScanEvent(Marking.Replace(Gs.ToString(), ""), null, ScanSource.Hid, 0));
        Assert.True(restored.Passed);
        Assert.Contains(restored.Items, i => i.Kind == CheckKind.GsRestored && i.Level == CheckLevel.Warn);

        // The Via value is added to the source line. Text resolves the CheckSource template
        // through the lookup given to it and also looks up the source name ("hid"), filling {name}
        // with both parts.
        var layout = ScannerCheck.Evaluate(new ScanEvent("ЕЫВЫЖые-7", null, ScanSource.Hid, 0) { Via = "wedge-2" });
        Assert.Equal(CheckKind.LayoutFixed, layout.Items[1].Kind);
        Assert.Equal("Source: hid · wedge-2", layout.Items[0].Text(k => k == "CheckSource" ? "Source: {name}" : "hid"));
    }
}
