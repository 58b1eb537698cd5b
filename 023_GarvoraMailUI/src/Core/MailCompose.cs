using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.Store;

namespace Garvora.Mail.UI.Core
{
    /// <summary>
    /// Composer state logic: drafts, autosave, attachments, send, signature,
    /// send-as — all of it without a view.
    /// ToSendRequest/ToDraftInput carry the trimming the backend requires;
    /// Validate mirrors the server's errors, so the composer can have them
    /// before a round trip.
    /// </summary>
    public static class MailCompose
    {
        /// <summary>How long a change waits before persisting.</summary>
        public static readonly System.TimeSpan AutosaveDelay = System.TimeSpan.FromSeconds(3);

        public static MailComposeState Start(MailComposeMode mode, Mailbox mailbox, MailMessage? source,
            string sourceFolder, bool isAccountOwner, MailComposeTexts texts, MailDateFormat dates,
            string to = null)
        {
            var abilities = MailboxAbilities.For(mailbox, isAccountOwner);
            var draft = (source != null && mode != MailComposeMode.New)
                ? MailReply.For(mode, source, OwnAddresses(mailbox), abilities, mailbox, sourceFolder)
                : new MailComposeDraft { Mode = MailComposeMode.New };

            // A non-empty to overrides the recipients the reply would fill in. Null or empty falls
            // back to them.
            var state = new MailComposeState
            {
                Mode = draft.Mode,
                MailboxId = mailbox.MailboxId,
                To = to != null && to.Length > 0 ? to : string.Join(", ", draft.To),
                Cc = string.Join(", ", draft.Cc),
                ShowCc = draft.Cc.Count > 0,
                Subject = draft.Subject,
                InReplyTo = draft.InReplyTo,
                ReplyOnly = draft.ReplyOnly,
                FromLocal = draft.FromLocal,
                SignatureText = SignatureTextOf(mailbox),
                SignatureHtml = mailbox.Signature is { Enabled: true } sig ? sig.Html : "",
                SourceFolder = source == null ? "" : sourceFolder,
                SourceMessageId = source?.Meta.MessageId ?? "",
            };

            // New mode, or no source message, gets no quote and no forwarded files.
            if (source == null || draft.Mode == MailComposeMode.New)
                return state;

            if (draft.Mode == MailComposeMode.Forward)
            {
                // The original message's attachments travel along as copies.
                var forwarded = draft.ForwardAttachments
                    .Select(a => new MailComposeFile
                    {
                        Key = "fwd" + a.Index, Name = a.Name, Size = a.Size, Mime = a.Mime,
                        Status = MailComposeFileStatus.Forward, ForwardSource = a,
                    }).ToList();

                // A forwarded message is new text a human writes — the signature
                // and the forwarded block sit below it, like in every client.
                var forwardedBody = ForwardBlock(source, texts, dates);
                // The forwarded text goes into Quote, so BodyText and BodyHtml place it after the
                // signature.
                return state with
                {
                    Files = forwarded,
                    Quote = forwardedBody,
                    QuoteHtml = MailQuote.TextToHtml(forwardedBody),
                };
            }

            return state with
            {
                Quote = MailQuote.PlainQuote(source, texts.QuoteHeader, dates),
                QuoteHtml = MailQuote.HtmlQuote(source, texts.QuoteHeader, dates),
            };
        }

        /// <summary>
        /// A server draft, for the composer. It is not dirty: merely opening it
        /// rewrites nothing. The server quote is already in Text, so it never gets
        /// added a second time.
        /// </summary>
        public static MailComposeState FromServerDraft(MailServerDraft d, Mailbox mailbox)
        {
            // The mode comes only from InReplyTo. A reopened reply comes back as Reply, and any
            // other draft comes back as New. ReplyOnly is not restored.
            var s = new MailComposeState
            {
                Mode = string.IsNullOrEmpty(d.InReplyTo) ? MailComposeMode.New : MailComposeMode.Reply,
                MailboxId = d.MailboxId,
                SendAsMailboxId = d.SendAsMailboxId,
                To = string.Join(", ", d.To),
                Cc = string.Join(", ", d.Cc ?? new List<string>()),
                ShowCc = (d.Cc?.Count ?? 0) > 0,
                Subject = d.Subject,
                Body = d.Text,
                InReplyTo = d.InReplyTo,
                FromLocal = d.FromLocal,
                Files = d.Attachments.Select((a, i) => new MailComposeFile
                {
                    Key = "d" + i, Name = a.Name, Size = a.Size, Mime = a.Mime,
                    Status = MailComposeFileStatus.Ready, Uploaded = a,
                }).ToList(),
                ServerDraftId = d.Id,
                SignatureOn = false,
                SignatureText = mailbox == null ? "" : SignatureTextOf(mailbox),
            };
            s = s with { SignatureHtml = mailbox?.Signature is { Enabled: true } sig ? sig.Html : "" };
            return s;
        }

        public static MailComposeState FromLocalDraft(MailLocalDraft d, Mailbox mailbox)
        {
            var s = FromServerDraft(new MailServerDraft
            {
                Id = d.ServerDraftId ?? "",
                MailboxId = d.Input.MailboxId,
                To = d.Input.To,
                Cc = d.Input.Cc,
                Subject = d.Input.Subject,
                Text = d.Input.Text,
                InReplyTo = d.Input.InReplyTo,
                FromLocal = d.Input.FromLocal,
                SendAsMailboxId = d.Input.SendAsMailboxId,
                Attachments = d.Input.Attachments,
            }, mailbox) with { };
            // FromServerDraft turned a missing server id into an empty one. This restores null, so
            // a draft the server never saw stays unsaved there.
            s = s with { ServerDraftId = d.ServerDraftId!, LocalDraftId = d.LocalId };
            return s;
        }

        // --- Editing and autosave ---------------------------------------

        /// <summary>
        /// Applies a mutation. An unchanged state stays the same object, so an idempotent
        /// Input handler cannot dirty the draft and wake the autosave loop.
        /// </summary>
        public static MailComposeState Edit(MailComposeState s, Func<MailComposeState, MailComposeState> change,
            DateTimeOffset now)
        {
            var next = change(s);
            // Records compare by value, but list members such as Files and ErrorDetails compare by
            // reference, so a change that rebuilds a list counts as a change even when its
            // contents are equal. Any real change clears the shown error.
            return next == s
                ? s
                : next with { Dirty = true, ChangedAt = now, Error = "", ErrorDetails = [] };
        }

        /// <summary>
        /// With a change at time t, this turns true from t plus 3 seconds, provided nothing is
        /// saving, sending or uploading.
        /// </summary>
        public static bool ShouldAutosave(MailComposeState s, DateTimeOffset now)
        {
            // A blank composer has nothing worth persisting, and must never stay dirty.
            return s.Dirty && !s.Saving && !s.Sending && !s.IsUploading && !s.IsBlank
                && s.ChangedAt is DateTimeOffset t && now - t >= AutosaveDelay;
        }

        /// <summary>
        /// Switches the sender to a mailbox, or to one of its verified send-as addresses, and
        /// takes that mailbox's signature. An unknown mailbox leaves the state as it is.
        /// </summary>
        public static MailComposeState ChangeFromAddress(MailComposeState s, Mailbox? mailbox, string? sendAsId)
            => mailbox is null ? s : s with
            {
                MailboxId = mailbox.MailboxId,
                SendAsMailboxId = sendAsId ?? "",
                SignatureText = SignatureTextOf(mailbox),
                SignatureHtml = mailbox.Signature is { Enabled: true } sig ? sig.Html : "",
            };

        // --- Validation and payload ---------------------------------------

        /// <summary>
        /// The error the send button would show, if any — mirrors the server's
        /// validation; the server validates the same.
        /// </summary>
        public static string Validate(MailComposeState s, out string detail)
        {
            detail = "";
            // Upload problems are checked first, and they apply even to reply-only messages.
            if (s.IsUploading) return "uploading";
            if (s.Files.Any(f => f.Status == MailComposeFileStatus.Failed)) return "upload_failed";
            // Reply-only sends carry no recipients, so there is nothing here to check.
            if (s.ReplyOnly) return "";
            var to = MailAddresses.ParseRecipients(s.To);
            var cc = MailAddresses.ParseRecipients(s.Cc);
            if (to.Count + cc.Count == 0) return "no_recipients";
            // To is checked before Cc. Only the first bad address is reported in detail.
            foreach (var address in to.Concat(cc))
            {
                if (!MailAddresses.LooksLikeEmail(address))
                {
                    detail = address;
                    return "invalid_recipient";
                }
            }
            // The limit counts To and Cc together. For example, 7 in To plus 4 in Cc is 11, which
            // gives recipient_limit.
            return to.Count + cc.Count <= 10
                ? "" : "recipient_limit";
        }

        /// <summary>
        /// The text body on the wire: the composer text, then the signature, then the
        /// quote. Used for drafts (plain text, no HTML wrapping) and for the fallback
        /// text part when there is no HTML.
        /// </summary>
        public static string BodyText(MailComposeState s)
        {
            var parts = new List<string> { s.Body.TrimEnd() };
            // The "-- " line, with its trailing space, is the usual signature delimiter that mail
            // clients recognise.
            if (s.SignatureOn && s.SignatureText.Trim().Length > 0)
                parts.Add("-- \n" + s.SignatureText.Trim());
            if (s.Quote.Trim().Length > 0) parts.Add(s.Quote.Trim());
            // Empty parts are dropped. A body of "Hi  \n", signature "Sig" and an empty quote give
            // "Hi\n\n-- \nSig".
            return string.Join("\n\n", parts.Where(p => p.Length > 0));
        }

        /// <summary>
        /// The HTML body on the wire — the same layout as <see cref="BodyText"/>, but as
        /// one HTML fragment: the composer markup as typed (bold, italic, links), the
        /// signature, then the quote — which keeps its own HTML, so the reply history
        /// shows formatted.
        /// </summary>
        public static string BodyHtml(MailComposeState s)
        {
            var html = MailQuote.TextToHtml(s.Body);
            // The HTML signature wins. The text one is converted only when no HTML signature
            // exists.
            if (s.SignatureOn && s.SignatureHtml.Trim().Length > 0)
                html += "<div class=\"signature\">" + s.SignatureHtml + "</div>";
            else if (s.SignatureOn && s.SignatureText.Trim().Length > 0)
                html += "<div class=\"signature\">" + MailQuote.TextToHtml(s.SignatureText) + "</div>";
            if (s.QuoteHtml.Trim().Length > 0) html += s.QuoteHtml;
            return html;
        }

        public static MailSendRequest ToSendRequest(MailComposeState s,
            IReadOnlyList<MailUploadedFile> forwarded = null)
        {
            // Only Ready rows with an upload are sent. Forward rows are not included here; their
            // copies arrive through forwarded.
            var files = s.Files.Where(f => f.Status == MailComposeFileStatus.Ready && f.Uploaded != null)
                .Select(f => f.Uploaded).ToList();
            if (forwarded != null) files.AddRange(forwarded);
            // Reply-only carries no recipients — the server takes them from the message.
            var cc = s.ReplyOnly ? new List<string>() : MailAddresses.ParseRecipients(s.Cc).ToList();
            // An empty Cc, attachment list or InReplyTo goes out as null. ReplyAll is set only for
            // reply-only sends and stays null otherwise.
            return new MailSendRequest
            {
                MailboxId = s.MailboxId,
                To = s.ReplyOnly ? new List<string>() : MailAddresses.ParseRecipients(s.To).ToList(),
                Cc = cc.Count > 0 ? cc : null,
                Subject = s.Subject,
                Text = BodyText(s),
                Html = BodyHtml(s),
                InReplyTo = string.IsNullOrEmpty(s.InReplyTo) ? null : s.InReplyTo,
                Attachments = files.Count > 0 ? files : null,
                FromLocal = s.FromLocal,
                SendAsMailboxId = s.SendAsMailboxId,
                ReplyAll = s.ReplyOnly ? s.Mode == MailComposeMode.ReplyAll : null,
            };
        }

        /// <summary>
        /// The draft payload. The text carries the full body, signature and quote
        /// included; a reopened draft keeps its signature off so it is not added twice.
        /// </summary>
        public static MailDraftInput ToDraftInput(MailComposeState s)
        {
            // Unlike the send request, a draft keeps its parsed recipients even when ReplyOnly is
            // set, and it always sends an attachment list, which may be empty.
            var cc = MailAddresses.ParseRecipients(s.Cc);
            return new MailDraftInput
            {
                MailboxId = s.MailboxId,
                To = MailAddresses.ParseRecipients(s.To).ToList(),
                Cc = cc is { Count: > 0 } ? cc.ToList() : null,
                Subject = s.Subject,
                Text = BodyText(s),
                Html = BodyHtml(s),
                InReplyTo = string.IsNullOrEmpty(s.InReplyTo) ? null : s.InReplyTo,
                FromLocal = s.FromLocal,
                SendAsMailboxId = s.SendAsMailboxId,
                Attachments = s.Files.Where(f => f.Status == MailComposeFileStatus.Ready && f.Uploaded != null)
                    .Select(f => f.Uploaded).ToList(),
            };
        }

        // --- Attachments ------------------------------------------------------

        /// <summary>
        /// Adds picked files after validating them against the attachment rules. When
        /// they do not fit, error carries the rejection code and the state stays as it was.
        /// </summary>
        public static MailComposeState AddFiles(MailComposeState s,
            IReadOnlyList<(string Key, string Name, long Size)> files, DateTimeOffset now, out string error)
        {
            error = "";
            // Failed rows are left out, so they never count against the attachment limits for a
            // new batch.
            var current = s.Files.Where(f => f.Status != MailComposeFileStatus.Failed)
                .Select(f => new MailPickedFile(f.Name, f.Size)).ToList();
            var batch = files.Select(f => new MailPickedFile(f.Name, f.Size)).ToList();
            // A rule hit rejects the whole batch. None of the picked files are added.
            if (MailAttachmentRules.Validate(current, batch) is { } rule)
            {
                error = rule;
                return s;
            }
            var rows = files.Select(f => new MailComposeFile
            {
                Key = f.Key,
                Name = f.Name,
                Size = f.Size,
                Mime = MailAttachmentRules.MimeOf(f.Name),
                Status = MailComposeFileStatus.Uploading,
            });
            // The new rows go through Edit and dirty the draft, but ShouldAutosave holds off while
            // any of them is still uploading.
            return Edit(s, x => x with { Files = [.. x.Files, .. rows] }, now);
        }

        /// <summary>
        /// This bypasses Edit, so a finished upload does not set Dirty or ChangedAt and leaves the
        /// state's own error alone.
        /// </summary>
        public static MailComposeState FileUploaded(MailComposeState s, string key, MailUploadedFile file)
            => s with
            {
                Files = s.Files.Select(f => f.Key == key
                    ? f with { Status = MailComposeFileStatus.Ready, Uploaded = file, Error = "" }
                    : f).ToList(),
            };

        /// <summary>
        /// Like FileUploaded, this bypasses Edit. The failed row stays in Files, so Validate blocks
        /// sending until it is removed.
        /// </summary>
        public static MailComposeState FileFailed(MailComposeState s, string key, string code)
            => s with
            {
                Files = s.Files.Select(f => f.Key == key
                    ? f with { Status = MailComposeFileStatus.Failed, Error = code }
                    : f).ToList(),
            };

        public static MailComposeState RemoveFile(MailComposeState s, string key, DateTimeOffset now)
            => Edit(s, x => x with { Files = x.Files.Where(f => f.Key != key).ToList() }, now);

        // --- Internals ---------------------------------------------------------

        public static IEnumerable<string> OwnAddresses(Mailbox mailbox)
            => new[] { mailbox.Address }.Concat(mailbox.SendAs.Select(a => a.Address ?? ""))
                .Where(a => a.Length > 0);

        private static string SignatureTextOf(Mailbox mailbox)
        {
            if (mailbox.Signature is not { Enabled: true } sig) return "";
            // Plain signature text is preferred. Otherwise the text is derived from the HTML.
            var raw = sig.Text is { Length: > 0 } t ? t : MailHtmlText.ToText(sig.Html);
            return raw.Trim();
        }

        /// <summary>
        /// The body of a forward — the separator, then the original headers and body,
        /// which stay under the composer text and the signature, like the reply quote.
        /// </summary>
        private static string ForwardBlock(MailMessage m, MailComposeTexts texts, MailDateFormat dates)
        {
            var meta = m.Meta;
            var lines = new List<string>
            {
                texts.ForwardSeparator,
                $"{texts.From}: {MailQuote.Sender(meta.From)}",
            };
            var date = dates.Full(meta.Date);
            // The Date line is left out when the formatter returns nothing.
            if (date.Length > 0) lines.Add($"{texts.Date}: {date}");
            lines.Add($"{texts.Subject}: {meta.Subject}");
            if (meta.To.Count > 0) lines.Add($"{texts.To}: {string.Join(", ", meta.To)}");
            if (meta.Cc is { Count: > 0 })
                lines.Add($"{texts.Cc}: {string.Join(", ", meta.Cc)}");
            var body = MailQuote.BodyText(m.Text, m.Html);
            // Without a body, the block ends at the header lines.
            return string.Join("\n", lines) + (body.Length > 0 ? "\n\n" + body : "");
        }
    }
}
