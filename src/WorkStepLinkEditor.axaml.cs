using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MakersApp
{
    /// <summary>
    /// Arbeitsschritt-Bereich des Editors: Kachel-Liste der Schritte, "Schritt hinzufügen" und die
    /// Leiste mit Pause / Zurück in den Normalablauf. Die Handler der Vorlage gehören dem Editor,
    /// in dem dieser Bereich steht; hier werden sie nur an ihn weitergereicht.
    /// </summary>
    public partial class WorkStepLinkEditor : EditorMaterialTemplateHost
    {
        public WorkStepLinkEditor() { InitializeComponent(); }

        /// <summary>Die Liste der Schritte (ItemsControl der Kachel-Vorlage).</summary>
        public ItemsControl StepList => this.FindControl<ItemsControl>("listWorkSteps")!;

        private void BtnEditWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnEditWorkStep_Click(sender, e);
        private void BtnActionDeleteWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnActionDeleteWorkStep_Click(sender, e);
        private void BtnAddWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnAddWorkStep_Click(sender, e);
        private void BtnAddPause_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnAddPause_Click(sender, e);
        private void BtnMoveToNorm_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnMoveToNorm_Click(sender, e);
    }
}
