/*
 * Wraps a help topic for the table of contents, exposing its id, anchor and a title that falls
 * back to the id when the topic's title is blank.
 */
using Valravan.Welvoria.Services.Help;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Post i innehållsförteckningen i hjälpfönstrets vänsterpanel.</summary>
public sealed class HelpTopicListItem
{
    public HelpTopicListItem(HelpTopic topic)
    {
        Topic = topic;
    }

    public HelpTopic Topic { get; }

    public string Id => Topic.Id;

    public string Title =>
        string.IsNullOrWhiteSpace(Topic.Title) ? Topic.Id : Topic.Title;

    public string Anchor => Topic.Anchor;
}
