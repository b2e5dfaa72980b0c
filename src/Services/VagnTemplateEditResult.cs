using System.Collections.Generic;

namespace Valravan.Welvoria.Services;

/// <summary>Returneras när dialogen Redigera kolumner bekräftas (enbart i minnet).</summary>
public sealed record VagnTemplateEditResult(string Name, HashSet<string> VisibleRowIds);
