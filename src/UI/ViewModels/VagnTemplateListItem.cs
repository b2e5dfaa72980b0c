namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>Val i "Skapa vagn från mall" (mallens vagnstypens id, visningsnamn mallens namn).</summary>
    public sealed class VagnTemplateListItem
    {
        /// <summary>
        /// An immutable id and name pair; both values are stored as given, including null.
        /// </summary>
        public VagnTemplateListItem(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }
}
