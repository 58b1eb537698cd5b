using Garvora.Tests.Auth;
using Garvora.UiPersonalization;
using Garvora.Voice;

namespace Garvora.Tests.Voice;

[Collection(AuthCollection.Name)]
public sealed class VoiceSessionTests
{
    [Fact]
    public async Task TypedCommandIsPreviewedThenAppliedOnlyWithItsCode()
    {
        await using var host = await VoiceHost.StartAsync();
        var session = host.Session(out _);

        await session.SubmitTextAsync("set the price of Burger to 12");
        Assert.Equal(VoicePhase.Confirming, session.State.Phase);
        var preview = session.State.Command!.Preview!;
        Assert.True(AssistantConfirmCode.CanConfirm(preview.ConfirmCode, preview.ExpiresAt, preview.WritesEnabled));
        Assert.Equal(10, preview.Changes[0].Before!.Value.GetDouble());
        Assert.Equal(12, preview.Changes[0].After!.Value.GetDouble());

        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand("0123456789AB")!);
        Assert.True(session.State.IsError);
        Assert.DoesNotContain(host.Presented, c => c.MutationReceipt is not null);

        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand(preview.ConfirmCode)!);
        var receipt = Assert.Single(host.Presented, c => c.MutationReceipt is not null).MutationReceipt!;
        Assert.Equal(("applied", "item-burger"), (receipt.State, receipt.TargetId));
        Assert.False(session.State.IsError);
        Assert.Equal(VoicePhase.Idle, session.State.Phase);

        // The code is spent, and the next preview starts from the applied price.
        await session.SubmitTextAsync(AssistantConfirmCode.ConfirmCommand(preview.ConfirmCode)!);
        Assert.True(session.State.IsError);
        await session.SubmitTextAsync("set the price of Burger to 14");
        Assert.Equal(12, session.State.Command!.Preview!.Changes[0].Before!.Value.GetDouble());
    }

    [Fact]
    public async Task NonDestructiveCommandRunsThroughTheHandlerWithoutConfirmation()
    {
        await using var host = await VoiceHost.StartAsync();
        var session = host.Session(out _);
        await session.SubmitTextAsync("open orders");
        Assert.Equal("open_orders", Assert.Single(host.Handled).Action);
        Assert.Equal(VoicePhase.Idle, session.State.Phase);
        Assert.Equal("Opening orders.", session.State.Message);
    }

    [Fact]
    public async Task InputFormAskedForIsRefusedWithIssuesThenAcceptedWhenFilledRight()
    {
        await using var host = await VoiceHost.StartAsync();
        var session = host.Session(out var repo);
        session.InputFormsEnabled = true;
        Assert.Equal(1, repo.InputForms);

        await session.SubmitTextAsync("add a new item");
        var form = session.State.InputForm!;
        Assert.Equal(["name", "price"], form.Fields.Select(f => f.Name));

        var draft = InputForms.InitialDraft(form);
        draft["name"] = "Pasta";
        draft["price"] = "0";
        Assert.Empty(InputForms.Check(form, draft));
        var refused = await session.SubmitInputReplyAsync(InputForms.BuildReply(form, draft));
        Assert.Equal(InputSubmitKind.Rejected, refused.Kind);
        Assert.Equal(new InputIssue("invalid_value", "price"), Assert.Single(refused.Again!.Issues));
        Assert.Equal("Pasta", refused.Again.Keep["name"]);

        draft["price"] = "12.50";
        var accepted = await session.SubmitInputReplyAsync(InputForms.BuildReply(refused.Again, draft));
        Assert.Equal(InputSubmitKind.Accepted, accepted.Kind);
        Assert.Null(session.State.InputForm);
        Assert.Equal("Added Pasta at 12.5.", session.State.Message);

        // A reply to a form no longer shown is not sent.
        Assert.Equal(InputSubmitKind.Ignored, (await session.SubmitInputReplyAsync(InputForms.BuildReply(form, draft))).Kind);
    }
}
