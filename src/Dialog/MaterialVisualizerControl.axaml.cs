/*
 * Draws a scaled preview of how much material a part uses, inside panels that are declared in the
 * XAML and looked up by name. Update clears the preview panel and then picks a layout from the
 * category and stock flag. Template and Fluid show an icon with an optional badge. Profile goes to
 * RenderProfileCanvas, which draws one horizontal bar per stock item. Plates with stock get a
 * stock layout with a piece grid, and everything else gets a stack of up to three piece cards.
 * Brush and text lookups fall back to grey or built-in text when no application resource is found.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace MakersApp.Dialog;

public partial class MaterialVisualizerControl : UserControl
{
    public MaterialVisualizerControl()
    {
        // Loads the markup that declares previewContainer, lblSimulatorInfo, iconContainer and
        // matIcon, which Update later finds by name.
        InitializeComponent();
    }

    /// <summary>
    /// Returns the current application's resource as text, or the fallback when there is no current
    /// application or the resource value is null.
    /// </summary>
    private string GetResString(string key, string fallback)
    {
        return Avalonia.Application.Current?.Resources[key]?.ToString() ?? fallback;
    }

    /// <summary>
    /// Near-opaque requests (0.99 or more) return the shared resource brush itself, ignoring the
    /// requested value. Lower opacities build a new brush with the same color. A missing
    /// application, a missing key or a non-solid resource all give grey at the requested opacity.
    /// </summary>
    private ISolidColorBrush GetSolidBrush(string key, double opacity = 1.0)
    {
        if (Avalonia.Application.Current != null && Avalonia.Application.Current.Resources.TryGetValue(key, out var val) && val is ISolidColorBrush brush)
        {
            if (opacity >= 0.99) return brush;
            return new SolidColorBrush(brush.Color, opacity);
        }
        return new SolidColorBrush(Avalonia.Media.Colors.Gray, opacity);
    }

    /// <summary>
    /// Rebuilds the preview from scratch on every call, so calling it repeatedly replaces the
    /// previous drawing instead of adding to it.
    /// </summary>
    public void Update(VisualizerParams p)
    {
        var previewContainer = this.FindControl<Panel>("previewContainer");
        var lblSimulatorInfo = this.FindControl<TextBlock>("lblSimulatorInfo");
        var iconContainer = this.FindControl<Grid>("iconContainer");
        var matIcon = this.FindControl<MaterialIcon>("matIcon");
        
        // Without the preview panel nothing is drawn. The other three controls may be missing, and
        // each use of them is guarded separately.
        if (previewContainer == null) return;
        
        previewContainer.Children.Clear();

        if (p.Category == MaterialCategory.Template || p.Category == MaterialCategory.Fluid)
        {
            previewContainer.IsVisible = false;
            if (iconContainer != null)
            {
                iconContainer.IsVisible = true;
                // Clearing also detaches matIcon and any earlier badge. Re-adding matIcon
                // afterwards leaves exactly one icon plus at most one new badge.
                iconContainer.Children.Clear();
                
                if (matIcon != null)
                {
                    // A null or unknown IconName falls back to the Folder icon.
                    if (Enum.TryParse<MaterialIconKind>(p.IconName, out var parsedKind))
                        matIcon.Kind = parsedKind;
                    else
                        matIcon.Kind = MaterialIconKind.Folder;
                    
                    iconContainer.Children.Add(matIcon);
                }
                
                // Add Stat-Badge (Quantity for Templates, Capacity for Fluids)
                string badgeText = "";
                // A template with UsageQty 0 gets no badge. A quantity of 3 shows "3x".
                if (p.Category == MaterialCategory.Template && p.UsageQty >= 1)
                {
                    badgeText = $"{p.UsageQty}x";
                }
                else if (p.Category == MaterialCategory.Fluid)
                {
                    // Trim drops the trailing space when Unit is empty, so UsageW 5 with Unit "l"
                    // gives "5 l", and with no unit just "5".
                    badgeText = $"{p.UsageW} {p.Unit}".Trim();
                }

                if (!string.IsNullOrEmpty(badgeText))
                {
                    var badge = CreateBadge(badgeText);
                    badge.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                    badge.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom;
                    badge.Margin = new Avalonia.Thickness(0, 0, 0, 0);
                    iconContainer.Children.Add(badge);
                }
            }
            // Returning here leaves the preview panel hidden and empty, so no canvas is built for
            // these categories.
            if (lblSimulatorInfo != null) lblSimulatorInfo.Text = GetResString("Str_Dialog_Mat_SimIcon", "Symbol-Darstellung (Kein Zuschnitt benötigt)");
            return;
        }
        else
        {
            // Undoes the visibility swap a previous Template or Fluid call may have left behind.
            previewContainer.IsVisible = true;
            if (iconContainer != null) iconContainer.IsVisible = false;
        }
        
        if (p.Category == MaterialCategory.Profile)
        {
            // --- Profile stock-overview rendering ---
            RenderProfileCanvas(p, previewContainer, lblSimulatorInfo);
            return;
        }

        // The longer drawn side is scaled to 350 px, and each stacked layer is shifted 12 px right
        // and down.
        const double maxCanvasSize = 350;
        const double offset = 12;

        // Local copies, because the rotation check below may swap them and the clamp may shrink
        // them without changing the parameters.
        double usageW = p.UsageW;
        double usageH = p.UsageH;

        // Visual Stock Layout Renderer for Plates (Nicht bei Endlos-Material ausführen!)
        if (p.HasSourceStock && p.Category == MaterialCategory.Plate)
        {
            // Determine pieces per stock item counting rotation!
            int piecesPerStock = 1;

            if (p.Category == MaterialCategory.Plate)
            {
                // Compare the straight and the rotated grid and keep whichever holds more pieces.
                // The 0.001 tolerance keeps an exact fit from being lost to floating-point
                // rounding. Example: 1000x500 stock with 300x600 pieces fits 0 straight but 1x1 =
                // 1 rotated, so the dimensions are swapped.
                int normalCount = (int)(Math.Floor((p.SourceW + 0.001) / usageW) * Math.Floor((p.SourceH + 0.001) / usageH));
                int rotatedCount = (int)(Math.Floor((p.SourceW + 0.001) / usageH) * Math.Floor((p.SourceH + 0.001) / usageW));

                if (rotatedCount > normalCount)
                {
                    // Rotated fits more pieces
                    (usageW, usageH) = (usageH, usageW);
                    piecesPerStock = rotatedCount;
                }
                else
                {
                    piecesPerStock = normalCount;
                }
            }

            // Clamp usage to the stock dimensions (after the rotation check, so a piece that
            // only fits rotated is not shrunk)
            if (usageW > p.SourceW) usageW = p.SourceW;
            if (usageH > p.SourceH) usageH = p.SourceH;

            // When no piece fits even rotated, one piece per stock item is assumed so the
            // divisions stay defined and the oversized piece is drawn clamped to the stock.
            if (piecesPerStock <= 0) piecesPerStock = 1;

            // Cap the requested quantity at the capacity of the available stock
            int potentialMaxPieces = p.SourceQty * piecesPerStock;
            int piecesNeeded = p.UsageQty; 
            // A SourceQty of 0 gives a capacity of 0, which disables the cap. Example: 2 stock
            // items holding 4 pieces each cap a request for 10 at 8.
            if (piecesNeeded > potentialMaxPieces && potentialMaxPieces > 0)
            {
                piecesNeeded = potentialMaxPieces;
            }

            // How many sticks do we actually need?
            int sticksNeeded = (int)Math.Ceiling((double)piecesNeeded / piecesPerStock);
            if (sticksNeeded <= 0) sticksNeeded = 1;

            // Only up to three stacked layers are drawn; the badge below carries the full count.
            int previewStacks = Math.Min(sticksNeeded, 3);
            
            // Canvas spans the stock size, or the piece size if that is larger.
            double gridMaxW = Math.Max(p.SourceW, usageW); 
            double gridMaxH = Math.Max(p.SourceH, usageH);

            // One ratio for both axes keeps proportions. A 2000x1000 grid gives 0.175 and draws as
            // 350x175 px.
            double unifiedRatio = maxCanvasSize / Math.Max(gridMaxW, gridMaxH);

            // Size is the scaled grid plus the stack offset, plus 40/30 px of slack for the badge
            // placed at the far corner.
            Canvas container = new Canvas
            {
                Width = (gridMaxW * unifiedRatio) + ((previewStacks - 1) * offset) + 40,
                Height = ((gridMaxH) * unifiedRatio) + ((previewStacks - 1) * offset) + 30,
                Margin = new Avalonia.Thickness(10)
            };
            if (lblSimulatorInfo != null)
            {
                string msg = GetResString("Str_Dialog_Mat_SimItems", "Zeigt {0} Teile auf {1} Original-Größen verteilt.");
                // {0} receives the capped piece count and {1} the number of stock items needed.
                lblSimulatorInfo.Text = string.Format(msg, piecesNeeded, sticksNeeded);
            }

            // Iterates from the back layer to the front layer. Later children render on top, so
            // layer 0 ends up in front.
            for (int i = previewStacks - 1; i >= 0; i--)
            {
                double offX = i * offset;
                double offY = i * offset;

                // Original Boundary
                Rectangle originalBorder = new Rectangle
                {
                    Width = p.SourceW * unifiedRatio,
                    Height = p.SourceH * unifiedRatio,
                    Fill = GetSolidBrush("BrushCardSub", 1.0),
                };
                // The opaque fill masks the layers behind, so only their offset edges show.
                Canvas.SetLeft(originalBorder, offX);
                Canvas.SetTop(originalBorder, offY);
                container.Children.Add(originalBorder);

                // The front layer gets the dimmer text stroke and a stronger fill than the back
                // layers.
                if (i == 0) 
                {
                    // Base illustration (dashed grey border for the board)
                    Rectangle baseRect = new Rectangle
                    {
                        Width = p.SourceW * unifiedRatio,
                        Height = p.SourceH * unifiedRatio,
                        Stroke = GetSolidBrush("BrushTextDim", 1),
                        StrokeThickness = 2,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 4 },
                        Fill = GetSolidBrush("BrushTextWindow", 0.1),
                    };
                    Canvas.SetLeft(baseRect, offX);
                    Canvas.SetTop(baseRect, offY);
                    container.Children.Add(baseRect);
                }
                else
                {
                    // Stick outline matches the SourceW outline exactly
                    Rectangle baseRect = new Rectangle
                    {
                        Width = p.SourceW * unifiedRatio,
                        Height = p.SourceH * unifiedRatio,
                        Stroke = GetSolidBrush("BrushBorder", 1),
                        StrokeThickness = 2,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 4 },
                        Fill = GetSolidBrush("BrushTextWindow", 0.05),
                    };
                    Canvas.SetLeft(baseRect, offX);
                    Canvas.SetTop(baseRect, offY);
                    container.Children.Add(baseRect);
                }

                // Translucent Pieces O N L Y  on the base piece representing the full capacity!
                if (i == 0)
                {
                    // Uses the possibly swapped and clamped piece size, so the grid matches the
                    // orientation chosen above. Zero counts become 1 so an oversized piece still
                    // gets one cell.
                    int maxColumns = (int)Math.Floor((p.SourceW + 0.001) / usageW);
                    int maxRows = (int)Math.Floor((p.SourceH + 0.001) / usageH);
                    
                    if (maxColumns == 0) maxColumns = 1;
                    if (maxRows == 0) maxRows = 1;

                    int piecesDrawn = 0;
                    
                    // The base stick can hold at most 'piecesPerStock'. 
                    // We only draw pieces on the first stick. 
                    // If more than one stick is needed, stick 1 is drawn full.
                    int capacityToDrawOnFirstStick = sticksNeeded > 1 ? piecesPerStock : piecesNeeded;
                    
                    for (int r = 0; r < maxRows; r++)
                    {
                        for (int c = 0; c < maxColumns; c++)
                        {
                            // Stops the row once enough cells are drawn. The matching check after
                            // the inner loop stops the remaining rows.
                            if (piecesDrawn >= capacityToDrawOnFirstStick) break;

                            // Cells tile from the layer's top-left corner. A 500-wide piece at
                            // ratio 0.175 advances 87.5 px per column.
                            double pwX = offX + (c * usageW * unifiedRatio);
                            double pwY = offY + (r * usageH * unifiedRatio);

                            Rectangle pieceOutline = new Rectangle
                            {
                                Width = usageW * unifiedRatio,
                                Height = usageH * unifiedRatio,
                                Fill = GetSolidBrush("BrushPrimary", 0.2),
                                Stroke = GetSolidBrush("BrushPrimary", 1), StrokeThickness = 2,
                            };
                            Canvas.SetLeft(pieceOutline, pwX);
                            Canvas.SetTop(pieceOutline, pwY);
                            container.Children.Add(pieceOutline);
                            
                            // Yield markers are drawn over every piece cell on the front layer.
                            DrawYieldShapes(container, p.Category, pwX, pwY, usageW * unifiedRatio, usageH * unifiedRatio, p.YieldVal);

                            piecesDrawn++;
                        }
                        if (piecesDrawn >= capacityToDrawOnFirstStick) break;
                    }
                }
            }
            
            // Quantity Badge
            if (sticksNeeded > 1)
            {
                var stickQtyBadge = CreateBadge($"{sticksNeeded}x");
                // Placed 10 px left of and 5 px above the back layer's far corner, so the badge
                // overlaps that edge.
                Canvas.SetLeft(stickQtyBadge, (gridMaxW * unifiedRatio) + ((previewStacks - 1) * offset) - 10);
                Canvas.SetTop(stickQtyBadge, ((gridMaxH) * unifiedRatio) + ((previewStacks - 1) * offset) - 5);
                container.Children.Add(stickQtyBadge);
            }

            previewContainer.Children.Add(container);
        }
        else
        {
            // Standard card layout (no source stock)
            if (lblSimulatorInfo != null) lblSimulatorInfo.Text = GetResString("Str_Dialog_Mat_SimStandard", "Standard-Darstellung (Kein Lagerverschnitt)");
            
            // Held as a double, so the badge text comes from the double's formatting.
            double drawQty = p.UsageQty; 
            
            double wDraw = usageW;
            double hDraw = usageH;
            
            // Limit extreme aspect ratios to 15:1 so thin pieces stay visible in the preview.
            if (wDraw / hDraw > 15) hDraw = wDraw / 15;
            if (hDraw / wDraw > 15) wDraw = hDraw / 15;
            
            double maxRatio = maxCanvasSize / Math.Max(wDraw, hDraw);
            
            int previewStacks = Math.Min((int)drawQty, 3); // Cap at 3 for Canvas
            
            Canvas container = new Canvas
            {
                Width = (wDraw * maxRatio) + ((previewStacks - 1) * offset) + 40,
                Height = (hDraw * maxRatio) + ((previewStacks - 1) * offset) + 30,
                Margin = new Avalonia.Thickness(10)
            };
            
            for (int i = previewStacks - 1; i >= 0; i--)
            {
                double offX = i * offset;
                double offY = i * offset;
                
                // An opaque card under each layer hides the layers behind it.
                Rectangle pieceOutline = new Rectangle
                {
                    Width = wDraw * maxRatio, 
                    Height = hDraw * maxRatio,
                    Fill = GetSolidBrush("BrushCardSub", 1.0),
                };
                Canvas.SetLeft(pieceOutline, offX);
                Canvas.SetTop(pieceOutline, offY);
                container.Children.Add(pieceOutline);
                
                // The front card gets double the fill opacity and a 4 px stroke, which sets it
                // apart from the back cards.
                Rectangle baseRect = new Rectangle
                {
                    Width = wDraw * maxRatio,
                    Height = hDraw * maxRatio,
                    Fill = GetSolidBrush("BrushPrimary", i == 0 ? 0.2 : 0.1), 
                    Stroke = GetSolidBrush("BrushPrimary", 1), StrokeThickness = i == 0 ? 4 : 2,
                };
                Canvas.SetLeft(baseRect, offX);
                Canvas.SetTop(baseRect, offY);
                container.Children.Add(baseRect);
                
                // Yield markers appear only on the front card, and only in project mode.
                if (i == 0 && p.IsProjectMode)
                {
                    DrawYieldShapes(container, p.Category, offX, offY, wDraw * maxRatio, hDraw * maxRatio, p.YieldVal);
                }
            }
            
            // Unlike the profile views, this badge appears for any quantity above 1, even when all
            // layers are visible.
            if (drawQty > 1) 
            {
                var qtyBadge = CreateBadge($"{drawQty}x");
                Canvas.SetLeft(qtyBadge, (wDraw * maxRatio) + ((previewStacks - 1) * offset) - 10);
                Canvas.SetTop(qtyBadge, (hDraw * maxRatio) + ((previewStacks - 1) * offset) - 5);
                container.Children.Add(qtyBadge);
            }
            
            previewContainer.Children.Add(container);
        }
    }

    /// <summary>
    /// Stock overview for profiles:
    /// One horizontal bar per stock item, split into usable piece cells with end-caps at the stock boundary.
    /// </summary>
    private void RenderProfileCanvas(VisualizerParams p, Panel previewContainer, TextBlock? lblSimulatorInfo)
    {
        double pieceLen = p.UsageW;
        // Piece length is clamped to the stock length. A non-positive length becomes the stock
        // length, or 1 when there is no stock.
        if (p.HasSourceStock && pieceLen > p.SourceW) pieceLen = p.SourceW;
        if (pieceLen <= 0) pieceLen = p.HasSourceStock ? p.SourceW : 1.0;

        var stroke = GetSolidBrush("BrushTextDim", 1);
        var primaryStroke = GetSolidBrush("BrushPrimary", 1);
        var pieceFill = GetSolidBrush("BrushPrimary", 0.35);
        var rowFill = GetSolidBrush("BrushPrimary", 0.18);
        var dashedFill = GetSolidBrush("BrushTextWindow", 0.05);

        if (p.HasSourceStock)
        {
            // A 0.001 tolerance keeps an exact fit: 6000 stock with 2000 pieces gives 3 per bar.
            int piecesPerStock = (int)Math.Floor((p.SourceW + 0.001) / pieceLen);
            if (piecesPerStock <= 0) piecesPerStock = 1;

            int potentialMaxPieces = p.SourceQty * piecesPerStock;
            int piecesNeeded = p.UsageQty;
            if (piecesNeeded > potentialMaxPieces && potentialMaxPieces > 0)
            {
                piecesNeeded = potentialMaxPieces;
            }

            int itemsNeeded = (int)Math.Ceiling((double)piecesNeeded / piecesPerStock);
            if (itemsNeeded <= 0) itemsNeeded = 1;
            int cap = Math.Min(itemsNeeded, 3);

            // Math.Max keeps the divisor at least 1. A 6000 stock gives a ratio of about 0.0583,
            // so a 1000 piece is about 58 px wide.
            double unifiedRatio = 350.0 / Math.Max(p.SourceW, 1.0);
            double barPx = p.SourceW * unifiedRatio;
            double rowH = 48.0;

            // Width is the bar plus its 6 px left start and slack for the badge. Height is one 48
            // px row per drawn bar plus 10 px.
            var container = new Canvas
            {
                Width = barPx + 12 + 40,
                Height = (cap * rowH) + 10,
                Margin = new Thickness(10)
            };

            if (lblSimulatorInfo != null)
            {
                string msg = GetResString("Str_Dialog_Mat_SimItems", "Zeigt {0} Teile auf {1} Original-Größen verteilt.");
                lblSimulatorInfo.Text = string.Format(msg, piecesNeeded, itemsNeeded);
            }

            int piecesDrawn = 0;
            // piecesDrawn carries over between bars, so pieces continue on the next bar. Example:
            // 7 pieces at 3 per bar fill 3, 3 and 1 cells.
            for (int i = 0; i < cap; i++)
            {
                double offY = i * rowH;
                double startX = 6.0;

                var barFrame = new Rectangle
                {
                    Width = barPx,
                    Height = 28,
                    Stroke = stroke,
                    StrokeThickness = 2,
                    StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 4 },
                    Fill = dashedFill
                };
                Canvas.SetLeft(barFrame, startX);
                Canvas.SetTop(barFrame, offY);
                container.Children.Add(barFrame);

                // End caps mark both stock ends and reach 6 px above and below the bar.
                container.Children.Add(MakeEndCap(startX, offY, 28, 6, stroke));
                container.Children.Add(MakeEndCap(startX + barPx, offY, 28, 6, stroke));

                int draw = Math.Min(piecesPerStock, piecesNeeded - piecesDrawn);
                for (int c = 0; c < draw; c++)
                {
                    double pieceX = startX + (c * pieceLen * unifiedRatio);
                    var piece = new Rectangle
                    {
                        Width = pieceLen * unifiedRatio,
                        Height = 28,
                        Fill = pieceFill,
                        Stroke = primaryStroke,
                        StrokeThickness = 2
                    };
                    Canvas.SetLeft(piece, pieceX);
                    Canvas.SetTop(piece, offY);
                    container.Children.Add(piece);
                    
                    DrawYieldShapes(container, p.Category, pieceX, offY, pieceLen * unifiedRatio, 28, p.YieldVal);

                    piecesDrawn++;
                }

                // The length label goes only under the last drawn bar, below the cap overhang plus
                // 4 px.
                if (i == cap - 1)
                {
                    container.Children.Add(MakeLengthLabel(startX, offY + 28 + 6 + 4, p.SourceW, p.Unit, stroke));
                }
            }

            // The badge appears only when more stock items are needed than the three bars drawn.
            if (itemsNeeded > cap)
            {
                var qtyBadge = CreateBadge($"{itemsNeeded}x");
                Canvas.SetLeft(qtyBadge, barPx - 10);
                Canvas.SetTop(qtyBadge, ((cap - 1) * rowH) + 28 - 8);
                container.Children.Add(qtyBadge);
            }

            previewContainer.Children.Add(container);
        }
        else
        {
            if (lblSimulatorInfo != null) lblSimulatorInfo.Text = GetResString("Str_Dialog_Mat_SimStandard", "Standard-Darstellung (Kein Lagerverschnitt)");

            // At least one bar is drawn, even for a zero quantity.
            int drawQty = Math.Max(1, p.UsageQty);
            int cap = Math.Min(drawQty, 3);

            // With a piece length of at least 1, the bar always scales to 350 px; rows differ only
            // in styling.
            double unifiedRatio = 350.0 / Math.Max(pieceLen, 1.0);
            double barPx = pieceLen * unifiedRatio;
            double rowH = 48.0;

            var container = new Canvas
            {
                Width = barPx + 12 + 40,
                Height = (cap * rowH) + 10,
                Margin = new Thickness(10)
            };

            for (int i = 0; i < cap; i++)
            {
                double offY = i * rowH;
                double startX = 6;

                // The first row gets the stronger fill and a 3 px stroke; the other rows are
                // fainter copies.
                var piece = new Rectangle
                {
                    Width = barPx,
                    Height = 28,
                    Fill = i == 0 ? pieceFill : rowFill,
                    Stroke = primaryStroke,
                    StrokeThickness = i == 0 ? 3 : 2
                };
                Canvas.SetLeft(piece, startX);
                Canvas.SetTop(piece, offY);
                container.Children.Add(piece);

                // End-caps at both ends of the piece.
                container.Children.Add(MakeEndCap(startX,               offY, 28, 6, primaryStroke));
                container.Children.Add(MakeEndCap(startX + barPx,       offY, 28, 6, primaryStroke));

                if (i == 0 && p.IsProjectMode)
                {
                    DrawYieldShapes(container, p.Category, startX, offY, barPx, 28, p.YieldVal);
                }

                if (i == cap - 1)
                {
                    container.Children.Add(MakeLengthLabel(startX, offY + 28 + 6 + 4, pieceLen, p.Unit, stroke));
                }
            }

            if (drawQty > cap)
            {
                var qtyBadge = CreateBadge($"{drawQty}x");
                Canvas.SetLeft(qtyBadge, barPx - 10);
                Canvas.SetTop(qtyBadge, ((cap - 1) * rowH) + 28 - 8);
                container.Children.Add(qtyBadge);
            }

            previewContainer.Children.Add(container);
        }
    }

    /// <summary>
    /// Builds a vertical line at x that overhangs the bar by the extra amount at top and bottom.
    /// </summary>
    private static Line MakeEndCap(double x, double y, double barHeight, double extra, IBrush stroke)
    {
        return new Line
        {
            StartPoint = new Avalonia.Point(x, y - extra),
            EndPoint = new Avalonia.Point(x, y + barHeight + extra),
            Stroke = stroke,
            StrokeThickness = 2
        };
    }

    /// <summary>
    /// Prints up to two decimals in the current culture, and Trim drops the trailing space when
    /// there is no unit.
    /// </summary>
    private static TextBlock MakeLengthLabel(double x, double y, double lengthValue, string unit, IBrush foreground)
    {
        var tb = new TextBlock
        {
            Text = $"{lengthValue:0.##} {unit}".Trim(),
            Foreground = foreground,
            FontSize = 11,
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        };
        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        return tb;
    }

    /// <summary>
    /// Yields of 0 or 1 draw nothing. Profiles get yieldVal−1 dashed dividers at even spacing:
    /// yield 3 over 90 px puts lines at 30 and 60 px.
    /// </summary>
    private void DrawYieldShapes(Canvas canvas, MaterialCategory category, double px, double py, double width, double height, int yieldVal)
    {
        if (yieldVal <= 1) return;

        if (category == MaterialCategory.Profile)
        {
            double pieceLength = width / yieldVal;
            for (int i = 1; i < yieldVal; i++)
            {
                var line = new Line
                {
                    StartPoint = new Avalonia.Point(px + (i * pieceLength), py),
                    EndPoint = new Avalonia.Point(px + (i * pieceLength), py + height),
                    Stroke = GetSolidBrush("BrushSuccess", 1), StrokeThickness = 2,
                    StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 2, 2 }
                };
                canvas.Children.Add(line);
            }
        }
        else // Plate Circles
        {
            // Plates get a near-square grid. For yield 5, cols = 3 and rows = 2, and the count
            // check stops after the fifth circle.
            int cols = (int)Math.Ceiling(Math.Sqrt(yieldVal));
            int rows = (int)Math.Ceiling((double)yieldVal / cols);
            
            double cellW = width / cols;
            double cellH = height / rows;
            // Circles take 40% of the smaller cell side, with a floor of 4 px so they stay visible
            // on small cells.
            double circleSize = Math.Min(cellW, cellH) * 0.4; // 40% der Zelle
            
            if (circleSize < 4) circleSize = 4; // Mindestgröße
            
            int count = 0;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (count >= yieldVal) break;
                    
                    var ellipse = new Ellipse
                    {
                        Width = circleSize,
                        Height = circleSize,
                        Stroke = GetSolidBrush("BrushSuccess", 1), StrokeThickness = 1.5,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 2, 2 },
                        Fill = GetSolidBrush("BrushSuccess", 0.2)
                    };
                    
                    // Zentriert in der Zelle
                    double cx = px + (c * cellW) + (cellW / 2) - (circleSize / 2);
                    // Offsetting by half the cell and half the circle centres each circle in its
                    // cell.
                    double cy = py + (r * cellH) + (cellH / 2) - (circleSize / 2);
                    
                    Canvas.SetLeft(ellipse, cx);
                    Canvas.SetTop(ellipse, cy);
                    canvas.Children.Add(ellipse);
                    
                    count++;
                }
            }
        }
    }

    /// <summary>
    /// Returns an unpositioned badge. Callers either set Canvas coordinates or use alignment inside
    /// a Grid.
    /// </summary>
    private Border CreateBadge(string text)
    {
        var border = new Border
        {
            Background = GetSolidBrush("BrushDanger", 1),
            Padding = new Avalonia.Thickness(12, 6),
            CornerRadius = new Avalonia.CornerRadius(12),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 4 10 0 #60000000")
        };
        border.Child = new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            FontSize = 16,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        return border;
    }
}
