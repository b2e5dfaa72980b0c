namespace Valravan.Welvoria.Services;

/// <summary>Modal answer when the user tries to leave a scenario with unsaved changes.</summary>
public enum SavePromptResult
{
    /// <summary>Save the current plan file (Ctrl+S behavior), then continue.</summary>
    Save,

    /// <summary>Leave without saving; reload from disk for an existing file, or newPlan for a scenario never saved to disk.</summary>
    Discard,

    /// <summary>Stay in the editor.</summary>
    Cancel,
}
