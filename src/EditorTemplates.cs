using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace MakersApp
{
    /// <summary>
    /// Gemeinsame Handler der beiden Material-Vorlagen (Ziehen und Ablegen auch für den
    /// Arbeitsschritt-Bereich): sie gehören dem Editor und werden an ihn weitergereicht.
    /// </summary>
    public class EditorMaterialTemplateHost : UserControl
    {
        protected void Item_Drop(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_Drop(sender, e);
        protected void Item_DragOver(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragOver(sender, e);
        protected void Item_DragLeave(object? sender, DragEventArgs e) => ViewEditor.Owner(sender)?.Item_DragLeave(sender, e);
        protected void Item_PointerPressed(object? sender, PointerPressedEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerPressed(sender, e);
        protected void Item_PointerMoved(object? sender, PointerEventArgs e) => ViewEditor.Owner(sender)?.Item_PointerMoved(sender, e);
        protected void BtnEditProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnEditProjMat_Click(sender, e);
        protected void BtnActionDeleteProjMat_Click(object? sender, RoutedEventArgs e) => ViewEditor.Owner(sender)?.BtnActionDeleteProjMat_Click(sender, e);
    }

    /// <summary>
    /// Material-Kacheln des Editors (EditorMaterialTiles.axaml): ItemsControl mit WrapPanel und der
    /// Kachel-Vorlage.
    /// </summary>
    public partial class EditorMaterialTiles : EditorMaterialTemplateHost
    {
        public EditorMaterialTiles() { InitializeComponent(); }
    }

    /// <summary>
    /// Editor-Bereich im MVVM-Stil (erster Teil von EditorPane.axaml, Design-Kontext
    /// EditorViewModel). Er wird nicht angezeigt: der Editor übernimmt aus ihm die Vorlage der
    /// Material-Zeile (zweiter Teil) für die Listenansicht.
    /// </summary>
    public partial class EditorPane : EditorMaterialTemplateHost
    {
        public EditorPane() { InitializeComponent(); }
    }
}
