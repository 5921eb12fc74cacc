using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Grille 3x3 pure Avalonia + pointeur : drag continu, tactile et glissé souris.
/// Les nœuds valent 0..8 de gauche à droite (topologie Android standard : au plus
/// 9 nœuds). Le méta-état (plage de blocage, remaining) appartient au contrôle qui
/// l'embarque, pas à cette primitive de saisie.
/// </summary>
public sealed class PatternLockControl : Control
{
    public static readonly StyledProperty<bool> HideTrailProperty =
        AvaloniaProperty.Register<PatternLockControl, bool>(nameof(HideTrail));

    public static readonly StyledProperty<bool> IsErrorStateProperty =
        AvaloniaProperty.Register<PatternLockControl, bool>(nameof(IsErrorState));

    /// <summary>Vue neutre (code d'accès) : teinte succès des nœuds et du tracé,
    /// jamais rouge tant que IsErrorState n'est pas levé.</summary>
    public static readonly StyledProperty<bool> IsSuccessStateProperty =
        AvaloniaProperty.Register<PatternLockControl, bool>(nameof(IsSuccessState));

    /// <summary>
    /// This list holds indices 0 to 8 in the order they were drawn, with no duplicates; it never
    /// holds more than 9.
    /// </summary>
    private readonly List<int> _nodes;
    private bool _isDrawing;
    private Point? _currentPointer;

    public bool HideTrail
    {
        get => GetValue(HideTrailProperty);
        set => SetValue(HideTrailProperty, value);
    }

    public bool IsErrorState
    {
        get => GetValue(IsErrorStateProperty);
        set => SetValue(IsErrorStateProperty, value);
    }

    public bool IsSuccessState
    {
        get => GetValue(IsSuccessStateProperty);
        set => SetValue(IsSuccessStateProperty, value);
    }

    /// <summary>Séquence en cours, en lecture seule.</summary>
    public IReadOnlyList<int> SelectedNodes => _nodes;

    /// <summary>Émis à chaque modification de la séquence en cours (avec « sauts »).</summary>
    public event Action<IReadOnlyList<int>>? PatternChanged;

    /// <summary>
    /// Émis au relâchement du pointeur quand la séquence contient au moins un nœud.
    /// L'application décide ensuite le méta-état (validation, blocage, succès) puis
    /// appelle <see cref="ClearPattern"/>.
    /// </summary>
    public event Action<IReadOnlyList<int>>? PatternCompleted;

    static PatternLockControl()
    {
        AffectsRender<PatternLockControl>(
            HideTrailProperty,
            IsErrorStateProperty,
            IsSuccessStateProperty);
    }

    public PatternLockControl()
    {
        _nodes = new List<int>(9);
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = true;
        // Brushes are looked up in every render, so a theme switch only needs a redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public void ClearPattern()
    {
        _nodes.Clear();
        _isDrawing = false;
        _currentPointer = null;
        IsErrorState = false;
        IsSuccessState = false;
        InvalidateVisual();
        // A copy is sent so that handlers cannot see later changes to the list.
        PatternChanged?.Invoke(_nodes.ToArray());
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // A press on a disabled control leaves the last sequence and state untouched.
        if (!IsEnabled) return;

        var position = e.GetPosition(this);
        _nodes.Clear();
        IsErrorState = false;
        IsSuccessState = false;
        _isDrawing = true;
        _currentPointer = position;
        // Capture keeps the move and release events coming when the drag leaves the control.
        e.Pointer.Capture(this);

        TryHitNode(position);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_isDrawing || !IsEnabled) return;

        var position = e.GetPosition(this);
        _currentPointer = position;
        TryHitNode(position);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no press before it, or after capture was lost, is ignored.
        if (!_isDrawing) return;

        _isDrawing = false;
        _currentPointer = null;

        if (Equals(e.Pointer.Captured, this))
            e.Pointer.Capture(null);

        InvalidateVisual();

        // An empty sequence (a press that hit no node) does not raise the completed event.
        if (_nodes.Count > 0)
            PatternCompleted?.Invoke(_nodes.ToArray());

        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture ends the drag without raising PatternCompleted, and the sequence stays in
        // the list.
        if (_isDrawing)
        {
            _isDrawing = false;
            _currentPointer = null;
            InvalidateVisual();
        }
    }

    private void TryHitNode(Point p)
    {
        var size = Bounds.Size;
        var nodePositions = GetNodeCenters(size, out var hitRadius);
        for (int i = 0; i < 9; i++)
        {
            var center = nodePositions[i];
            var dx = p.X - center.X;
            var dy = p.Y - center.Y;
            if (dx * dx + dy * dy <= hitRadius * hitRadius)
            {
                AddNodeWithIntermediate(i);
                // Only the first node inside the hit radius counts; with a radius of 0.34 cells
                // the circles never overlap.
                break;
            }
        }
    }

    /// <summary>
    /// Ajoute <paramref name="target"/> à la séquence ; si le segment depuis le
    /// dernier nœud passe exactement par un nœud intermédiaire, ajoute cet
    /// intermédiaire avant, à condition qu'il ne soit pas déjà utilisé.
    /// </summary>
    private void AddNodeWithIntermediate(int target)
    {
        // A node already used is ignored, so passing over it again changes nothing.
        if (_nodes.Contains(target)) return;

        if (_nodes.Count > 0)
        {
            var last = _nodes[^1];
            // When the middle node is already used, the line jumps over it and it is not added
            // again.
            if (GetIntermediateNode(last, target) is { } mid && !_nodes.Contains(mid))
                _nodes.Add(mid);
        }

        _nodes.Add(target);
        PatternChanged?.Invoke(_nodes.ToArray());
    }

    /// <summary>
    /// Retourne le nœud situé exactement au milieu du segment entre a et b
    /// (lignes et colonnes de même parité), ou null s'il n'y en a pas.
    /// </summary>
    public static int? GetIntermediateNode(int a, int b)
    {
        // Row and column come from the index: node 5 is row 1, column 2.
        int r1 = a / 3, c1 = a % 3;
        int r2 = b / 3, c2 = b % 3;
        // Colinéaires + distance Chebyshev 2 (pas de voisin immédiat).
        if ((r1 + r2) % 2 == 0 && (c1 + c2) % 2 == 0)
        {
            int r = (r1 + r2) / 2;
            int c = (c1 + c2) / 2;
            int mid = r * 3 + c;
            // Both parities being even also holds for a == b; this check rejects that case.
            // Example: 0 and 8 give 4, while 0 and 5 give null.
            if (mid != a && mid != b) return mid;
        }
        return null;
    }

    private static Point[] GetNodeCenters(Size size, out double hitRadius)
    {
        // The grid is the largest centred square, at least 90 px; in a smaller control it
        // overflows and ClipToBounds trims it.
        var width = Math.Max(90, Math.Min(size.Width, size.Height));
        var offsetX = (size.Width - width) / 2;
        var offsetY = (size.Height - width) / 2;
        var cell = width / 3;
        // The hit radius is 34% of a cell: in a 300 px square a cell is 100 px and the radius is
        // 34.
        hitRadius = cell * 0.34;
        var positions = new Point[9];
        for (int i = 0; i < 9; i++)
        {
            var row = i / 3;
            var col = i % 3;
            positions[i] = new Point(
                offsetX + cell * (col + 0.5),
                offsetY + cell * (row + 0.5));
        }
        return positions;
    }

    private IBrush ResolveBrush(string key, string fallbackHex)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush b)
            return b;
        return Brush.Parse(fallbackHex);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 4 || bounds.Height <= 4) return;

        var fieldBg = ResolveBrush("SurfaceSubtle", "#F1F5F9");
        var borderBrush = ResolveBrush("BorderSubtle", "#CBD5E1");
        var idleBorder = ResolveBrush("BorderStrong", "#94A3B8");
        var idleDot = ResolveBrush("TextMuted", "#64748B");
        var accent = ResolveBrush("AccentPrimary", "#2563EB");
        var accentSoft = ResolveBrush("AccentSoftBg", "#DBEAFE");
        var dangerFg = ResolveBrush("DangerFg", "#DC2626");
        var dangerBg = ResolveBrush("DangerBg", "#FEE2E2");
        var successFg = ResolveBrush("SuccessFg", "#15803D");
        var successBg = ResolveBrush("SuccessBg", "#DCFCE7");

        context.DrawRectangle(
            fieldBg,
            new Pen(borderBrush, 1.2),
            bounds.Deflate(1),
            12,
            12);

        var nodes = GetNodeCenters(Bounds.Size, out var hitRadius);
        // The visual radius is bounded to 13 to 22 px whatever the size; a 300 px grid gives 34 ×
        // 0.72 = 24.48, clamped to 22.
        var outerR = Math.Clamp(hitRadius * 0.72, 13.0, 22.0);
        var innerR = Math.Clamp(outerR * 0.34, 4.5, 7.5);
        // The error state takes priority over the success state.
        var stateBrush = IsErrorState ? dangerFg : IsSuccessState ? successFg : accent;
        var stateSoftBg = IsErrorState ? dangerBg : IsSuccessState ? successBg : accentSoft;
        // Métarègle de feedback : on peut réafficher le tracé en vert/rouge pour
        // le résultat, mais pas laisser la couleur révéler le bon chemin pendant
        // la saisie.
        var visibleTrail = !HideTrail || IsErrorState || IsSuccessState;

        if (visibleTrail && _nodes.Count > 0)
        {
            var trailPen = new Pen(stateBrush, 4, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            for (int i = 0; i < _nodes.Count - 1; i++)
            {
                context.DrawLine(trailPen, nodes[_nodes[i]], nodes[_nodes[i + 1]]);
            }
            if (_isDrawing && _currentPointer.HasValue)
            {
                var livePen = new Pen(stateBrush, 2.5, lineCap: PenLineCap.Round);
                context.DrawLine(livePen, nodes[_nodes[^1]], _currentPointer.Value);
            }
        }

        for (int i = 0; i < 9; i++)
        {
            var center = nodes[i];
            // With the trail hidden, the selected nodes look idle too, so the path cannot be read
            // from their colour.
            var selected = _nodes.Contains(i) && visibleTrail;
            var fill = selected ? stateSoftBg : ResolveBrush("SurfaceCard", "#FFFFFF");
            var border = selected ? stateBrush : idleBorder;
            var dot = selected ? stateBrush : idleDot;

            context.DrawEllipse(fill, new Pen(border, selected ? 2.4 : 1.5), center, outerR, outerR);
            context.DrawEllipse(dot, null, center, innerR, innerR);
        }
    }
}
