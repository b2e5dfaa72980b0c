namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En rubrik-sektion i rubrikväljaren: en sektionsrubrik (heading) och dess valbara rader.
/// Sektionerna är 1:1 med den "faktiska" rubriklogiken ifrån tabell-mallen.
/// </summary>
/// <param name="Heading">Sektionens rubrik (fälten <c>heading</c> i mallen) eller sektionens sista radetikett om saknades.</param>
/// <param name="Rows">Valbara rader i sektionen tillsammans med visningsetiketten.</param>
public sealed record SelectableSourceSection(
    string Heading,
    IReadOnlyList<(string Id, string Label)> Rows);
