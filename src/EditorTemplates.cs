using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace MakersApp
{
    /// <summary>
    /// Material-Kacheln des Editors (ViewEditor.axaml): ItemsControl mit WrapPanel und der
    /// Kachel-Vorlage. Die Handler der Vorlage gehören dem Editor und werden an ihn weitergereicht.
    /// </summary>
    public partial class EditorMaterialTiles : UserControl
    {
        public EditorMaterialTiles() { InitializeComponent(); }

        private void Item_Drop(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_Drop(sender, e);
        private void Item_DragOver(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragOver(sender, e);
        private void Item_DragLeave(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragLeave(sender, e);
        private void Item_PointerPressed(object? sender, PointerPressedEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerPressed(sender, e);
        private void Item_PointerMoved(object? sender, PointerEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerMoved(sender, e);
        private void BtnEditProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnEditProjMat_Click(sender, e);
        private void BtnActionDeleteProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnActionDeleteProjMat_Click(sender, e);
    }

    /// <summary>
    /// Editor-Bereich im MVVM-Stil (erster Teil von ViewEditor.2.axaml, Design-Kontext
    /// EditorViewModel). Er wird nicht angezeigt: der Editor übernimmt aus ihm die Vorlage der
    /// Material-Zeile (zweiter Teil) für die Listenansicht. Ihre Handler gehen an den Editor.
    /// </summary>
    public partial class EditorPane : UserControl
    {
        public EditorPane() { InitializeComponent(); }

        private void Item_Drop(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_Drop(sender, e);
        private void Item_DragOver(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragOver(sender, e);
        private void Item_DragLeave(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragLeave(sender, e);
        private void Item_PointerPressed(object? sender, PointerPressedEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerPressed(sender, e);
        private void Item_PointerMoved(object? sender, PointerEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerMoved(sender, e);
        private void BtnEditProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnEditProjMat_Click(sender, e);
        private void BtnActionDeleteProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnActionDeleteProjMat_Click(sender, e);
    }
}
