/*
 * Wraps one creation request for display, with its steps and detail text. It also holds an
 * editable copy of the text whose character counter updates on every change.
 */
using CalleVia.Accounts;

namespace CalleVia.UI;

/// <summary>Um exemplo de pedido de áudio: título e texto.</summary>
public sealed record RequestExample(string Title, string Text);

/// <summary>Uma etapa do pedido: rótulo e estado.</summary>
public sealed record RequestStep(string Label, string State);

public sealed class RequestRow(CreationRequestInfo request, IReadOnlyList<RequestStep> steps, string detail)
    : ViewModelBase
{
    public CreationRequestInfo Request { get; } = request;
    public IReadOnlyList<RequestStep> Steps { get; } = steps;
    public string Detail { get; } = detail;
    public string Title => Request.Title;
    public string Text => Request.Text;

    /// <summary>
    /// True only when the request status is "adjust".
    /// </summary>
    public bool HasSuggestion => Request.Status == "adjust";
    public string SuggestedText => Request.SuggestedText ?? "";
    public string SuggestionReason => Request.SuggestionReason ?? "";

    bool _isEditing;
    public bool IsEditing { get => _isEditing; set => SetField(ref _isEditing, value); }

    /// <summary>
    /// Editing starts from the suggested text when there is one, and from the original text
    /// otherwise.
    /// </summary>
    string _editText = request.SuggestedText ?? request.Text;
    public string EditText
    {
        get => _editText;
        set
        {
            // EditCounter is derived from EditText, so it is announced whenever SetField reports a
            // change.
            if (SetField(ref _editText, value)) OnPropertyChanged(nameof(EditCounter));
        }
    }

    public string EditCounter => CreationRequestPanel.Counter(EditText.Length);
}
