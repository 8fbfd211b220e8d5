using System;
using System.Collections.Generic;
using System.Windows;

namespace TelneVia.Controls;

/// <summary>
/// The shell's design geometry, and the rules that fit a window onto the monitor it sits on. Every
/// surface sizes and shrinks the same way, so the rules live in one place.
/// </summary>
public static class ShellMetrics
{
    // The design the shell is laid out at. It's not a hard floor: on a smaller screen it shrinks to fit.
    public const double DesignWidth  = 1280;
    public const double DesignHeight = 820;
    public const double RailWidth    = 76;
    public const double DesignPageHeight = 776;

    /// <summary>
    /// The height left for a page in a host of <paramref name="hostHeight"/>, less <see cref="PagePadding"/>'s
    /// top and bottom; the design height stands in while the host has no height yet.
    /// </summary>
    public static double PageHeightFor(double hostHeight) =>
        Math.Max(0, (hostHeight > 0 ? hostHeight : DesignHeight) - (PagePadding.Top + PagePadding.Bottom));

    public const double DefaultCanvasFloor = 700;

    // How far a window may overhang its work area, in DIPs, and still count as fitting it.
    public const double FrameSlack  = 16;

    // Pieces thinner than this, in DIPs, are rounding left over rather than window left uncovered.
    private const double Sliver = 0.5;

    // How far, in DIPs, a size may drift from the one it was fitted at and still count as untouched.
    public const double BoundsTolerance = 2;

    // The caption bar's height, and how much of its width must stay on the work area for a restored
    // window to still be grabbed and moved.
    public const double CaptionHeight = 30;
    public const double CaptionGrip = 100;

    /// <summary>A floor that can't fit on its own monitor gives way to it rather than asking for more than the monitor has.</summary>
    public static double FitFloor(double designFloor, double workArea) =>
        (workArea > 0 && designFloor > workArea) ? workArea : designFloor;

    /// <summary>
    /// A window's work area, converted from device pixels to DIPs. Needs BOTH scales: x and y may scale
    /// differently, and one scalar would misplace the rect.
    /// </summary>
    public static Rect WorkAreaInDips(int left, int top, int right, int bottom, double scaleX, double scaleY)
    {
        // A zero or negative scale or an inverted rect yields Rect.Empty, which FitWindow treats
        // as no usable work area.
        if (scaleX <= 0 || scaleY <= 0 || right <= left || bottom <= top) return Rect.Empty;
        // Example: a 2560×1400 work area at scale 1.25 by 1.5 becomes 2048×933.3 DIPs.
        return new Rect(left / scaleX, top / scaleY, (right - left) / scaleX, (bottom - top) / scaleY);
    }

    /// <summary>
    /// Where a surface is put and how small it may shrink. Without a usable work area the window is
    /// left as it is, with the design floor as its minimum.
    /// </summary>
    public static WindowFit FitWindow(Size designFloor, Rect window, Rect workArea,
        IReadOnlyList<Rect>? liveMonitors = null)
    {
        if (workArea.IsEmpty || workArea.Width <= 0 || workArea.Height <= 0)
            return new WindowFit(designFloor.Width, designFloor.Height, window.Width, window.Height, window.Left, window.Top);

        // Example: an 820 DIP design floor on a 720 DIP tall work area drops to 720, so the floor
        // never exceeds the monitor.
        double minWidth = FitFloor(designFloor.Width, workArea.Width);
        double minHeight = FitFloor(designFloor.Height, workArea.Height);

        // A window that fits its work area, give or take the frame slack, stays where it is; so does one
        // at least the floor's size that lies on the live monitors, such as one spanning two of them.
        bool fits = window.Width >= minWidth && window.Width <= workArea.Width + FrameSlack
               && window.Height >= minHeight && window.Height <= workArea.Height + FrameSlack;
        // Only checked when the window does not fit, so a window larger than its work area
        // survives only if it lies on the live monitors.
        bool stays = !fits && window.Width >= minWidth && window.Height >= minHeight
                   && LiesOnMonitors(window, liveMonitors);

        if (fits || stays)
            return new WindowFit(minWidth, minHeight, window.Width, window.Height, window.Left, window.Top);

        // Shrinks to the work area but never below the floor; since the floor is already capped to
        // the work area, the result fits.
        double width = Math.Max(minWidth, Math.Min(window.Width, workArea.Width));
        double height = Math.Max(minHeight, Math.Min(window.Height, workArea.Height));
        // Keeps the window inside the work area after resizing, with the left and top edges
        // winning when both cannot hold.
        double left = Math.Max(workArea.Left, Math.Min(window.Left, workArea.Right - width));
        double top = Math.Max(workArea.Top, Math.Min(window.Top, workArea.Bottom - height));
        return new WindowFit(minWidth, minHeight, width, height, left, top);
    }

    /// <summary>
    /// Whether the window, less a band along its edges, is covered entirely by the given monitors. A
    /// window spanning two monitors still counts; one that hangs partly off every monitor doesn't.
    /// </summary>
    public static bool LiesOnMonitors(Rect window, IReadOnlyList<Rect>? monitors)
    {
        if (monitors is not { Count: > 0 } || window.IsEmpty) return false;
        const double step = 8;   // the edge band that may hang off a monitor
        // A window too small to keep any interior after the edge band is treated as not lying on
        // the monitors.
        if (window.Width <= 2 * step || window.Height <= 2 * step) return false;
        var outer = new Rect(window.X + step, window.Y + step,
                             window.Width - 2 * step, window.Height - 2 * step);
        List<Rect> pieces = [outer];

        foreach (var area in monitors)
        {
            if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) continue;
            var next = new List<Rect>();
            // Each monitor removes its covered part from every remaining piece; whatever survives
            // all monitors is uncovered window.
            foreach (var piece in pieces) CutOut(piece, area, next);
            pieces = next;
            // Returns as soon as nothing is left uncovered, without checking the remaining
            // monitors.
            if (pieces.Count == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Splits a piece around whatever part of it falls inside <paramref name="area"/>: up to four
    /// rectangles come back, and the piece itself when there is no overlap at all.
    /// </summary>
    private static void CutOut(Rect piece, Rect area, List<Rect> into)
    {
        double l = Math.Max(piece.Left, area.Left), r = Math.Min(piece.Right, area.Right);
        double t = Math.Max(piece.Top, area.Top), b = Math.Min(piece.Bottom, area.Bottom);
        // An overlap thinner than the sliver counts as none, so rounding does not split a piece
        // into near-zero strips.
        if (r - l <= Sliver || b - t <= Sliver) { into.Add(piece); return; }

        // The above and below bands take the full width of the piece; the side pieces only span
        // the hole's height, so no two pieces overlap.
        AddPiece(into, piece.Left, piece.Top, piece.Right, t);          // above
        AddPiece(into, piece.Left, b, piece.Right, piece.Bottom);       // below
        AddPiece(into, piece.Left, t, l, b);                            // left of the hole
        AddPiece(into, r, t, piece.Right, b);                           // right of the hole
    }

    private static void AddPiece(List<Rect> into, double left, double top, double right, double bottom)
    {
        if (right - left > Sliver && bottom - top > Sliver) into.Add(new Rect(left, top, right - left, bottom - top));
    }

    /// <summary>
    /// One place that decides whether to restore or re-fit, and remembers what it decided, because the
    /// decision is not a pure function of the window: after a shrink the window sits at its fitted size
    /// on the same monitor the memory describes, which is exactly what "the user made THIS size again"
    /// looks like.
    /// <para/>
    /// What the user *intended* is fitted against as well as what is on screen, because the two can
    /// differ: a window larger than its work area is clipped already, and resampling the clip would turn
    /// an unknown width into a measured one. Handing the window back unchanged would instead leave a
    /// window the user never chose bigger than their monitor.
    /// </summary>
    public static WindowRefit PlanRefit(Size designFloor, Rect window, Rect workArea,
        IReadOnlyList<Rect>? liveMonitors, FitMemory? memory)
    {
        bool geometry = !workArea.IsEmpty && workArea.Width > 0 && workArea.Height > 0;
        // Restoring needs both a memory and a real work area; without geometry the memory is
        // neither trusted nor discarded here.
        if (memory is FitMemory remembered && geometry)
        {
            // The REACHABLE floor, not the design one: a window fitted to a work area smaller than the
            // design sits below the design floor, and judging it against that would never call it untouched.
            var floor = new Size(FitFloor(designFloor.Width, workArea.Width),
                                 FitFloor(designFloor.Height, workArea.Height));
            // Only the size is compared here, so a window moved while keeping its fitted size
            // still counts as untouched.
            if (!Untouched(window, remembered.Fitted, floor))
                memory = null;                                  // the user moved or re-sized it
            else if (CanGiveBack(designFloor, remembered.UserBounds, workArea, liveMonitors))
                return new WindowRefit(FitWindow(designFloor, remembered.UserBounds, workArea, liveMonitors),
                                       null, true);
        }

        var fit = FitWindow(designFloor, window, workArea, liveMonitors);
        var fitted = new Rect(fit.Left, fit.Top, fit.Width, fit.Height);

        // When this fit shrank the window, the pre-shrink bounds are remembered, unless earlier
        // remembered user bounds already exist.
        if (fit.Width < window.Width || fit.Height < window.Height)
            return new WindowRefit(fit, new FitMemory(memory?.UserBounds ?? window, fitted), false);

        // A fit that shrank nothing keeps any surviving memory with its fitted rect updated, so
        // the next comparison uses the current bounds.
        return new WindowRefit(fit, memory is FitMemory m ? m with { Fitted = fitted } : null, false);
    }

    /// <summary>
    /// A resize or move by the user means they are choosing the size, so the memory of how the window
    /// first arrived stops standing for it. The memory survives only while the window is still at the
    /// bounds it was fitted to, within two DIPs.
    /// </summary>
    public static FitMemory? AfterUserSizeMove(FitMemory? memory, Rect window, Size floor)
    {
        // Unlike Untouched, this also requires the position to stay within 2 DIPs of the fitted
        // one, so a move alone ends the memory.
        if (memory is FitMemory m && Untouched(window, m.Fitted, floor)
            && Math.Abs(window.Left - m.Fitted.Left) <= 2 && Math.Abs(window.Top - m.Fitted.Top) <= 2)
            return memory;
        return null;
    }

    /// <summary>
    /// Records a fit the layout itself made: the user's bounds carry over while the window is still as it
    /// was last fitted, and otherwise the bounds before this fit become the user's.
    /// </summary>
    public static FitMemory Remember(FitMemory? memory, Rect before, Rect after, Size floor) =>
        new(memory is FitMemory m && Untouched(before, m.Fitted, floor) ? m.UserBounds : before, after);

    /// <summary>
    /// Both dimensions must match; one edge dragged is enough to count as touched.
    /// </summary>
    private static bool Untouched(Rect window, Rect fitted, Size floor) =>
        SizeMatches(window.Width, fitted.Width, floor.Width) &&
        SizeMatches(window.Height, fitted.Height, floor.Height);

    /// <summary>
    /// The reference it was fitted against, or that reference's own floor: the floor fit was legitimately
    /// what the window is.
    /// </summary>
    private static bool SizeMatches(double size, double fitted, double floor) =>
        Math.Abs(size - fitted) <= BoundsTolerance || Math.Abs(size - Math.Max(fitted, floor)) <= BoundsTolerance;

    /// <summary>
    /// The remembered bounds are given back only if FitWindow would leave them exactly as they are,
    /// the larger share lies on this monitor, and the caption can still be grabbed.
    /// </summary>
    private static bool CanGiveBack(Size designFloor, Rect bounds, Rect workArea, IReadOnlyList<Rect>? liveMonitors)
    {
        if (bounds.IsEmpty) return false;
        var fit = FitWindow(designFloor, bounds, workArea, liveMonitors);
        return fit.Width == bounds.Width && fit.Height == bounds.Height
            && fit.Left == bounds.Left && fit.Top == bounds.Top
            && OnThisMonitor(bounds, workArea, liveMonitors)
            && CaptionOnWorkArea(bounds, workArea);
    }

    private static bool OnThisMonitor(Rect bounds, Rect workArea, IReadOnlyList<Rect>? liveMonitors)
    {
        // Without a monitor list, the work area itself is the only monitor.
        IReadOnlyList<Rect> monitors = liveMonitors is { Count: > 0 } ? liveMonitors : [workArea];
        Rect home = Rect.Empty;
        double homeOverlap = 0;
        foreach (var monitor in monitors)
        {
            // The monitor that overlaps the work area most counts as the window's home.
            double overlap = AreaOf(Rect.Intersect(monitor, workArea));
            if (overlap > homeOverlap) { homeOverlap = overlap; home = monitor; }
        }
        double onHome = home.IsEmpty ? 0 : AreaOf(Rect.Intersect(bounds, home));
        if (onHome <= 0) return false;
        foreach (var monitor in monitors)
            if (AreaOf(Rect.Intersect(bounds, monitor)) > onHome) return false;
        return true;
    }

    private static double AreaOf(Rect r) => r.IsEmpty ? 0 : r.Width * r.Height;

    private static bool CaptionOnWorkArea(Rect bounds, Rect workArea)
    {
        // The caption's vertical midpoint must fall inside the work area.
        double y = bounds.Top + CaptionHeight / 2;
        // Example: bounds from 1800 to 2100 on a work area ending at 1920 leave a grip of 120,
        // just above the 100 needed.
        double grip = Math.Min(bounds.Right, workArea.Right) - Math.Max(bounds.Left, workArea.Left);
        return y >= workArea.Top && y <= workArea.Bottom && grip >= CaptionGrip;
    }

    public static readonly Thickness PagePadding = new(28, 24, 28, 20);
}

/// <summary>What <see cref="ShellMetrics.PlanRefit"/> says to do, in one piece so a test can drive it without the Win32 round trip.</summary>
public readonly record struct WindowRefit(WindowFit Fit, FitMemory? Memory, bool Restored);

public readonly record struct WindowFit(double MinWidth, double MinHeight,
                                        double Width, double Height, double Left, double Top);

/// <summary>
/// The window as the user chose it, and the fitted bounds set for them: remembered together so the
/// eventual re-fit can compare against a consistent pair instead of whatever else a reconcile pass
/// happens to be holding in its hands.
/// </summary>
public readonly record struct FitMemory(Rect UserBounds, Rect Fitted);
