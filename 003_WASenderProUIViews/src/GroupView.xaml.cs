/*
 * Takes a group name and a pasted list of numbers, normalizes the numbers with the configured
 * default country code, and asks the engine to create the group off the UI thread. Localized text
 * reports each outcome.
 */
using System.Windows;
using System.Windows.Controls;
using WASenderPro.Core;

namespace WASenderPro.UI.Views;

/// <summary>
/// "Groupes" — create a WhatsApp group from a pasted number list.
/// </summary>
public partial class GroupView : UserControl, ILocalizable
{
    public GroupView()
    {
        InitializeComponent();
    }

    public void ApplyLanguage() { }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = GroupNameBox.Text.Trim();
        if (name.Length == 0) { GroupResultText.Text = Loc.T("Group_NameFirst"); return; }
        // Splits on line breaks, commas, semicolons and tabs and drops blanks, so "a, b\n\nc"
        // gives three entries.
        var rawNumbers = MembersBox.Text.Split(['\r', '\n', ',', ';', '\t'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var cc = App.Config.DefaultCountryCode;
        // An empty country code is passed as null, and NormalizeBulk's second result is ignored.
        var (normalized, _) = PhoneNormalizer.NormalizeBulk(rawNumbers, cc is { Length: > 0 } ? cc : null);
        var members = normalized.Select(c => c.Number).ToList();
        if (members.Count == 0 && App.State.Contacts.Count > 0)
            members = App.State.Contacts.Select(c => c.Number).ToList(); // fall back to the loaded contact list
        if (members.Count == 0) { GroupResultText.Text = Loc.T("Group_NoMembers"); return; }
        // Disabling the button blocks repeat clicks, and the finally block re-enables it even if
        // creation throws.
        CreateButton.IsEnabled = false;
        GroupResultText.Text = Loc.T("Group_Creating", name, members.Count);
        try
        {
            // The engine call runs on a worker thread, and the await resumes here so the result
            // text can be set.
            var r = await Task.Run(() => App.Engine.CreateGroupAsync(name, members, UiLog.Log));
            GroupResultText.Text = r.Success
                ? Loc.T("Group_Created", r.GroupName ?? "", r.MembersAdded)
                : Loc.T("Group_Failed", r.Error ?? "");
        }
        finally { CreateButton.IsEnabled = true; }
    }
}
