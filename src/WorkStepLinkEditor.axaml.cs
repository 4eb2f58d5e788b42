using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace MakersApp
{
    /// <summary>
    /// Arbeitsschritt-Bereich des Editors: Kachel-Liste der Schritte, "Schritt hinzufügen" und die
    /// Leiste mit Pause / Zurück in den Normalablauf. Die Handler der Vorlage gehören dem Editor,
    /// in dem dieser Bereich steht; hier werden sie nur an ihn weitergereicht.
    /// </summary>
    public partial class WorkStepLinkEditor : UserControl
    {
        public WorkStepLinkEditor() { InitializeComponent(); }

        /// <summary>Die Liste der Schritte (ItemsControl der Kachel-Vorlage).</summary>
        public ItemsControl StepList => this.FindControl<ItemsControl>("listWorkSteps")!;

        private void Item_Drop(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_Drop(sender, e);
        private void Item_DragOver(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragOver(sender, e);
        private void Item_DragLeave(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragLeave(sender, e);
        private void Item_PointerPressed(object? sender, PointerPressedEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerPressed(sender, e);
        private void Item_PointerMoved(object? sender, PointerEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerMoved(sender, e);
        private void BtnEditWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnEditWorkStep_Click(sender, e);
        private void BtnActionDeleteWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnActionDeleteWorkStep_Click(sender, e);
        private void BtnAddWorkStep_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnAddWorkStep_Click(sender, e);
        private void BtnAddPause_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnAddPause_Click(sender, e);
        private void BtnMoveToNorm_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnMoveToNorm_Click(sender, e);
    }
}
