/*
 * Models an order amendment draft. Start seeds a revision-1 draft from an existing order, Project
 * builds a view filtered by the phone and financial flags, and ValidateStorage checks a stored
 * draft's limits and enum values. Line edits hold quantity as text and default to keeping the
 * original note, size and quote.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace FuneralCRM.Application.CoreApi;

public sealed record CoreAmendmentNote(CoreCheckoutPresence Presence, string? Text = null);

public sealed record CoreAmendmentLineEdit(string Id, string ProductId, int ProductVersion, string Quantity,
	CoreAmendmentNote Note, CoreDraftSizeChange Size, CoreAmendmentQuoteIntent Quote = CoreAmendmentQuoteIntent.Preserve);

public sealed record CoreOrderAmendmentDraft(CoreAmendmentBase Original, long Revision, CoreCheckoutRawForm Form,
	ImmutableArray<CoreAmendmentLineEdit> Lines)
{
	/// <summary>
	/// Each original line becomes an edit with its quantity as invariant-culture text, its note
	/// omitted and its size preserved, so an untouched draft matches the order; quantity 3 becomes
	/// "3".
	/// </summary>
	public static CoreOrderAmendmentDraft Start(CoreAmendmentBase original, string timezone) => new(original, 1,
		original.Form(timezone),
		original.Lines.Select(l => new CoreAmendmentLineEdit(l.Id, l.ProductId, l.ProductVersion,
			l.Quantity.ToString(CultureInfo.InvariantCulture), new CoreAmendmentNote(CoreCheckoutPresence.Omitted),
			new CoreDraftSizeChange(CoreSizeChangeKind.Preserve)))
			.ToImmutableArray());

	public CoreAmendmentView Project(bool phones, bool financial) => new(Original.Project(phones, financial), Revision,
		Form.Project(phones), Lines);

	public void ValidateStorage()
	{
		// Revisions start at 1, and a draft holds at most 200 line edits.
		if (Revision < 1 || Lines.Length > 200)
			throw new CoreApiException("invalid_amendment_draft");
		Form.ValidateStorage();

		foreach (var edit in Lines)
		{
			CoreOrderIntent.Id(edit.Id);
			CoreOrderIntent.Id(edit.ProductId);
			// A null note text passes, since the lifted comparison is false; Enum.IsDefined
			// rejects numeric enum values outside the declared members.
			if (edit.Quantity.Length > 64_000 || edit.Note.Text?.Length > 64_000 ||
				!Enum.IsDefined(edit.Note.Presence) || !Enum.IsDefined(edit.Quote) || !Enum.IsDefined(edit.Size.Kind))
				throw new CoreApiException("invalid_amendment_draft");
		}
	}
}

public sealed record CoreAmendmentView(CoreAmendmentBase Original, long Revision, CoreCheckoutRawForm Form,
	ImmutableArray<CoreAmendmentLineEdit> Lines);

public sealed record CoreAmendmentQuote(string LineId, bool Historical, long BaseCents, long UnitPriceCents,
	long LineTotalCents, CoreSizeSelectionQuote Size);
