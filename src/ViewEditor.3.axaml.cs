using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using Avalonia.LogicalTree;
using System.Text.Json;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Threading;



namespace MakersApp;

public partial class ViewEditor : UserControl
{
    private string? linkedItemLink = null;
    private string? draggedItem = null;



    //der kleine dragger icon und das gerhen
    private void Item_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Control);
        // Only a left-button press starts a drag; any other button leaves the event unhandled.
        if (!point.Properties.IsLeftButtonPressed) return;

        // en kapselten datentyp vom button link als string rauslassen
        createLinkModification(sender, out linkedItemLink);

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
    private void Item_DragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = DragDropEffects.Move;

        // A missing link, or one equal to the dragged item, refuses the drop, so a tile cannot be
        // dropped onto itself.
        if (string.IsNullOrEmpty(linkedItemLink) || linkedItemLink == draggedItem)
        {
            e.DragEffects = DragDropEffects.None; return;
        }

        // The drop target is the nearest Button above the event source, and only its rectangle
        // named LinkGroupColor is recoloured.
        var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();

        createFormColoring(out Color highLight, e);
        foreach (var child in targetLink?.GetLogicalDescendants().OfType<Rectangle>() ?? [])
        {
            if (child.Name == "LinkGroupColor")
            child.Fill = new SolidColorBrush(highLight);
        }
    }

    private void Item_DragLeave(object? sender, DragEventArgs e)
    {

        var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();
        Color unhighLight = Colors.Red;
        foreach (var child in targetLink?.GetLogicalDescendants().OfType<Rectangle>() ?? [])
        {
            if (child.Name == "LinkGroupColor")
            child.Fill = new SolidColorBrush(unhighLight);
        }
        switchMaterialCount(targetLink, null); // hol mal die highlight wiederum weg
    }


    private async void Item_Drop(object? sender, DragEventArgs e)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var targetLink = (e.Source as Control)?.GetLogicalAncestors().OfType<Button>().FirstOrDefault();
            if (targetLink == null) return;


            if (string.IsNullOrEmpty(draggedItem)) return;

            // The id is read from character 36 onward, so a dragged link shorter than 36
            // characters throws here.
            var draggedLinkGroup = LinkMgr.GetLinkById(draggedItem[36..]);
            if (draggedLinkGroup == null) return;

            var targetLinkGroup = LinkMgr.GetLinkById(linkedItemLink?[36..] ?? string.Empty);

            var tempList = new DisplayMatProjList();
            foreach (var item in LinkMgr.ProjMatList)
                tempList.Add(item);

            // The dragged group is removed first, so the target index is taken from the list
            // without it and the group lands just before the target.
            tempList.Remove(draggedLinkGroup);

            // With no matching target group, the dragged group goes to the end of the list.
            int targetIndex = (targetLinkGroup != null)
                ? tempList.IndexOf(targetLinkGroup)
                : tempList.Count;

            if (targetIndex != -1)
                tempList.Insert(targetIndex, draggedLinkGroup);

            // The shared list is cleared and refilled from the reordered copy.
            LinkMgr.ProjMatList.Clear();
            foreach (var item in tempList)
                LinkMgr.ProjMatList.Add(item);

            UpdateUI();

            // The change flag is only left true when the drop has no sender; any sender-driven
            // drop also clears the highlight colours.
            bool hasChanged = true;

            if (sender != null)
            {
                hasChanged = false;
                wipeOldFormColoring();
            }

            StateMgr.SaveStateBeforeChange(_snapShotTaken, hasChanged);

            draggedItem = null;
            e.DragEffects = DragDropEffects.None;
        });
    }
}
