/*
 * Turns a staff API error response into a typed shift-close count refusal, and sorts exceptions
 * into transport failures or not. Only a 409 status whose body carries one of the two known codes
 * yields a refusal; anything else gives null. The JSON readers return null for missing or mistyped
 * fields instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

public static class CashCountPolicy
{
    public const string RecountRequiredCode = "shift_recount_required";

    public const string ReasonRequiredCode = "shift_reason_required";

    public static CloseCountRefusal? Of( int Status, JsonObject? Body )
    {
        if ( Status != 409 || Body is null )
        {
            return null;
        }

        // Reads "error" first and falls back to "code" when "error" is absent or not a string.
        var Code = Str( Body["error"] ) ?? Str( Body["code"] );
        var Discrepancy = Num( Body["discrepancy"] );
        if ( Code == RecountRequiredCode )
        {
            return new CloseCountRefusal.RecountRequired( Num( Body["tolerance"] ), Discrepancy );
        }

        if ( Code == ReasonRequiredCode )
        {
            var Reasons = Body["reasons"] as JsonArray;

            // Non-string and blank entries are dropped, then the trimmed values are de-duplicated
            // ordinally, so ["Till short", " Till short ", ""] becomes ["Till short"].
            var List = Reasons is null
                ? new List<string>()
                : Reasons.Select( Str ).Where( S => !string.IsNullOrWhiteSpace( S ) ).Select( S => S!.Trim() ).Distinct( StringComparer.Ordinal ).ToList();

            return new CloseCountRefusal.ReasonRequired( List, Discrepancy );
        }

        return null;
    }

    public static CloseCountRefusal? Of( Exception E )
    {
        return E is StaffApiException Api ? Of( Api.Status, Api.Body ) : null;
    }

    public static bool IsTransport( Exception E )
    {
        return E switch
        {
            StaffApiException Api => Api.Status is (0 or 401 or 408 or 429) || Api.Status >= 500,
            HttpRequestException => true,
            TimeoutException => true,
            _ => false
        };
    }

    private static string? Str( JsonNode? N )
    {
        return N is JsonValue V && V.TryGetValue<string>( out var V2 ) ? V2 : null;
    }

    private static double? Num( JsonNode? N )
    {
        if ( N is not JsonValue V )
        {
            return null;
        }

        if ( V.TryGetValue<double>( out var D ) )
        {
            return D;
        }

        if ( V.TryGetValue<long>( out var L ) )
        {
            return L;
        }

        return V.TryGetValue<int>( out var I ) ? I : null;
    }
}
