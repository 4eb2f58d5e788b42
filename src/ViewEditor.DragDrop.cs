using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using Avalonia.LogicalTree;
using Avalonia.Data;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;



namespace MakersApp;

public partial class ViewEditor : UserControl
{
    private string? linkedItemLink = null;
    private string? draggedItem = null;



    //der kleine dragger icon und das gerhen
    internal void Item_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Control);
        // Only a left-button press starts a drag; any other button leaves the event unhandled.
        if (!point.Properties.IsLeftButtonPressed) return;

        // en kapselten datentyp vom button link als string rauslassen
        GetDragLink(sender, out linkedItemLink);

        // An empty link ends the press here, so no drag starts and the dragged item is left as it
        // was.
        if (string.IsNullOrEmpty(linkedItemLink)) return;

        draggedItem = linkedItemLink;
        e.Handled = true;

        DataTransfer transfer = new();
        DataTransferItem item = DataTransferItem.CreateText(linkedItemLink);

        transfer.Add(item);
        DoDragDrop(e, transfer, DragDropEffects.Move);
    }

    // dein partner item kann auch nur ein button sein anders geths net
    internal void Item_DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Move;
        GetDragLink((e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault(), out linkedItemLink);

        // A missing link, or one equal to the dragged item, refuses the drop, so a tile cannot be
        // dropped onto itself.
        if (string.IsNullOrEmpty(linkedItemLink) || linkedItemLink == draggedItem)
        {
            e.DragEffects = DragDropEffects.None; return;
        }

        // The drop target is the nearest Button above the event source, and only its rectangle
        // named LinkGroupColor is recoloured.
        var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();

        GetHighlightColor(out Color highLight, e);
        foreach (var child in targetLink?.GetLogicalDescendants().OfType<Rectangle>() ?? [])
        {
            if (child.Name == "LinkGroupColor")
            child.Fill = new SolidColorBrush(highLight);
        }
    }

    internal void Item_DragLeave(object? sender, DragEventArgs e)
    {

        var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();
        Color unhighLight = Colors.Red;
        foreach (var child in targetLink?.GetLogicalDescendants().OfType<Rectangle>() ?? [])
        {
            if (child.Name == "LinkGroupColor")
            child.Fill = new SolidColorBrush(unhighLight);
        }
        RestoreLinkGroupColor(targetLink, null); // hol mal die highlight wiederum weg
    }


    internal async void Item_Drop(object? sender, DragEventArgs e)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();
            if (targetLink == null) return;
            GetDragLink(targetLink, out linkedItemLink);
            if (string.IsNullOrEmpty(linkedItemLink)) return;


            if (string.IsNullOrEmpty(draggedItem)) return;

            // The id is read from character 36 onward, so a dragged link shorter than 36
            // characters throws here.
            var draggedLinkGroup = LinkMgr.GetLinkById(draggedItem[36..]);
            if (draggedLinkGroup == null) return;

            var targetLinkGroup = LinkMgr.GetLinkById(linkedItemLink?[36..] ?? string.Empty);

            var tempList = new ReorderList();
            foreach (var item in LinkMgr.DraggedKindList)
                tempList.Add(item);

            // The dragged group is removed first, so the target index is taken from the list
            // without it and the group lands just before the target.
            tempList.Remove(draggedLinkGroup);

            // With no matching target group, the dragged group goes to the end of the list.
            int targetIndex = (targetLinkGroup != null)
                ? tempList.IndexOf(targetLinkGroup)
                : tempList.Count;

            // Dropped onto itself, the group goes back to its old place.
            tempList.Insert(targetIndex != -1 ? targetIndex : LinkMgr.DraggedKindList.IndexOf(draggedLinkGroup), draggedLinkGroup);

            // The shared list is cleared and refilled from the reordered copy.
            LinkMgr.DraggedKindList.Clear();
            foreach (var item in tempList)
                LinkMgr.DraggedKindList.Add(item);

            UpdateUI();

            // A drop with a sender also clears the highlight colours.
            bool hasChanged = true;

            if (sender != null)
            {
                RestoreAllLinkGroupColors();
            }

            StateMgr.SaveIfChanged(_snapShotTaken, hasChanged);

            draggedItem = null;
            e.DragEffects = DragDropEffects.None;
        });
    }

    // --- Helfer der Zieh-Logik, an die Listen der aktiven Variante gebunden ---

    private PointerPressedEventArgs? _pendingDragPress;
    private DataTransfer? _pendingDragTransfer;
    private DragDropEffects _pendingDragEffects;
    private bool? _snapShotTaken = null;
    private LinkManager? _linkMgr;
    private StateManager? _stateMgr;
    private LinkManager LinkMgr => _linkMgr ??= new LinkManager(this);
    private StateManager StateMgr => _stateMgr ??= new StateManager(this);

    /// <summary>Geordnete Kopie einer Liste beim Umsortieren.</summary>
    private sealed class ReorderList : List<object> { }

    /// <summary>
    /// Link = Varianten-Id (36 Zeichen) + Art ("M" Material, "W" Arbeitsschritt) + Index in der
    /// Liste. DraggedKindList ist die Liste der Art des gezogenen Eintrags.
    /// </summary>
    private sealed class LinkManager(ViewEditor editor)
    {
        public System.Collections.IList DraggedKindList => editor.draggedItem?.Length > 36 && editor.draggedItem[36] == 'W'
            ? editor._activeVariant.WorkSteps : editor._activeVariant.Materials;

        public object? GetLinkById(string id)
        {
            if (id.Length < 2 || !int.TryParse(id[1..], out int index)) return null;
            var list = id[0] == 'W' ? (System.Collections.IList)editor._activeVariant.WorkSteps : editor._activeVariant.Materials;
            return list == DraggedKindList && index >= 0 && index < list.Count ? list[index] : null;
        }
    }

    /// <summary>Speichert das Projekt, sobald eine Änderung (z. B. eine neue Reihenfolge) vorliegt.</summary>
    private sealed class StateManager(ViewEditor editor)
    {
        public void SaveIfChanged(bool? snapShotTaken, bool hasChanged)
        {
            if (hasChanged) editor.SaveData();
        }
    }

    internal static ViewEditor? Owner(object? sender) => (sender as Visual)?.FindAncestorOfType<ViewEditor>();

    private void GetDragLink(object? itemControl, out string? link)
    {
        link = null;
        var item = (itemControl as Control)?.DataContext;
        int index = item is WorkStep ws ? _activeVariant.WorkSteps.IndexOf(ws) : item is MaterialPosition mp ? _activeVariant.Materials.IndexOf(mp) : -1;
        if (index < 0) return;
        string kind = item is WorkStep ? "W" : "M";
        // Während eines Ziehens zählen nur Einträge derselben Art als Ziel
        if (draggedItem?.Length > 36 && draggedItem.Substring(36, 1) != kind) return;
        link = _activeVariant.Id.PadRight(36).Substring(0, 36) + kind + index;
    }

    /// <summary>Merkt sich das Drücken; das Ziehen beginnt erst, wenn der Zeiger sich bewegt (Item_PointerMoved).</summary>
    private void DoDragDrop(PointerPressedEventArgs e, DataTransfer transfer, DragDropEffects effects)
    {
        _pendingDragPress = e;
        _pendingDragTransfer = transfer;
        _pendingDragEffects = effects;
        _dragStartPoint = e.GetPosition(this);
    }

    internal async void Item_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pendingDragPress == null || _pendingDragTransfer == null || _isDragging) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { _pendingDragPress = null; draggedItem = null; return; }
        var delta = e.GetPosition(this) - _dragStartPoint;
        // Erst ab 4 Pixeln Bewegung wird gezogen, ein bloßer Klick bleibt ein Klick
        if (Math.Abs(delta.X) < 4 && Math.Abs(delta.Y) < 4) return;

        _isDragging = true;
        var press = _pendingDragPress;
        _pendingDragPress = null;
        try { await DragDrop.DoDragDropAsync(press, _pendingDragTransfer, _pendingDragEffects); }
        // Item_Drop arbeitet über die Dispatcher-Warteschlange; erst danach wird aufgeräumt
        finally { _isDragging = false; Dispatcher.UIThread.Post(() => { draggedItem = null; RestoreAllLinkGroupColors(); }, DispatcherPriority.Background); }
    }

    /// <summary>Ziehgriffe (Button.IconDrag) in Vorlagen und Zeilen: Button behandelt das Drücken selbst.</summary>
    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var handle = (e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        if (handle != null && handle.Classes.Contains("IconDrag")) Item_PointerPressed(handle, e);
    }

    private void GetHighlightColor(out Color highLight, DragEventArgs e)
    {
        highLight = Application.Current?.Resources.TryGetValue("BrushPrimary", out var res) == true && res is ISolidColorBrush brush ? brush.Color : Colors.Gold;
    }

    /// <summary>Nimmt die Hervorhebung vom Ziel: der Streifen zeigt wieder die Farbe seiner Gruppe.</summary>
    private void RestoreLinkGroupColor(Button? target, object? highlight)
    {
        foreach (var child in target?.GetLogicalDescendants().OfType<Rectangle>() ?? [])
        {
            if (child.Name == "LinkGroupColor" && highlight == null) child.Bind(Shape.FillProperty, new Binding("LinkGroupColor"));
        }
    }

    private void RestoreAllLinkGroupColors()
    {
        foreach (var button in this.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("ProjectTile")))
            RestoreLinkGroupColor(button, null);
    }

    private void UpdateUI()
    {
        RefreshLists();
        CalculateTotals();
    }
}
