using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Tests.CoreJson;

public class GarvoraJsonTests
{
    [Fact]
    public void OrderCanon_ReadAndWrittenBack_KeepsTypedAndUnknownFields()
    {
        const string canon = """
            {"orderId":"o-1","orderNumber":42,
             "items":[{"lineId":"l1","itemId":"i1","quantity":2,"itemPrice":5.5,"totalPrice":11,"sellerSub":"u-7"}],
             "totalAmount":11,
             "posPayment":{"partials":[{"id":"p1","amountMinor":1100,"method":"giftcard","giftCardLast4":"4242"}]},
             "mealPackage":{"plan":"HB"}}
            """;

        var file = GarvoraJson.Deserialize<OrderFile>(canon)!;

        Assert.Equal("o-1", file.OrderId);
        Assert.Equal(42, file.OrderNumber);
        Assert.Equal(2, file.Items[0].Quantity);
        Assert.Equal(1100, file.PosPayment!.Partials![0].AmountMinor);
        Assert.Equal("HB", file.UnknownFields!["mealPackage"].GetProperty("plan").GetString());
        Assert.Equal("u-7", file.Items[0].UnknownFields!["sellerSub"].GetString());

        var written = GarvoraJson.Serialize(file);
        var node = JsonNode.Parse(written)!.AsObject();
        Assert.Equal("HB", (string?)node["mealPackage"]!["plan"]);
        Assert.Equal("u-7", (string?)node["items"]![0]!["sellerSub"]);
        Assert.Equal("4242", (string?)node["posPayment"]!["partials"]![0]!["giftCardLast4"]);
        Assert.False(node.ContainsKey("customer"));
        Assert.Equal(written, GarvoraJson.Serialize(GarvoraJson.Deserialize<OrderFile>(written)));
    }

    [Fact]
    public void LocationSettings_WithoutAttributes_UseCamelCaseWireNames()
    {
        const string json = """
            {"currency":"GEL","defaultLanguage":"ka","taxEnabled":true,
             "payments":{"onlineEnabled":true,"providers":{"BogPay":{"enabled":true}}},
             "guestOrderAcceptance":{"mode":"auto"}}
            """;

        var settings = GarvoraJson.Deserialize<LocationSettings>(json)!;

        Assert.Equal("ka", settings.DefaultLanguage);
        Assert.True(settings.TaxEnabled);
        Assert.True(settings.Payments!.HasEnabledOnlineProvider());

        var node = JsonNode.Parse(GarvoraJson.Serialize(settings))!.AsObject();
        Assert.Equal("ka", (string?)node["defaultLanguage"]);
        Assert.True((bool)node["payments"]!["providers"]!["BogPay"]!["enabled"]!);
        Assert.Equal("auto", (string?)node["guestOrderAcceptance"]!["mode"]);
        Assert.False(node.ContainsKey("DefaultLanguage"));
    }

    [Fact]
    public void BadInput_TryDeserializeIsFalse_DeserializeThrowsJsonException()
    {
        const string broken = """{"orderId":"o-1","items":[""";

        Assert.False(GarvoraJson.TryDeserialize<OrderFile>(broken, out var parsed));
        Assert.Null(parsed);
        Assert.False(GarvoraJson.TryDeserialize<OrderFile>(null, out var missing));
        Assert.Null(missing);
        Assert.Throws<JsonException>(() => GarvoraJson.Deserialize<OrderFile>(broken));
    }
}
