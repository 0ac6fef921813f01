/*
 * Computes popup rectangles in device pixels that stay inside a work area and, when enabled, move
 * off the target input, its caret or a box around the pointer. PopupAnchor carries those
 * rectangles and the pointer, and Resolve takes them as separate arguments, clamping every
 * candidate with MainWindow.FitWindowBounds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BelvoFen
{
    /// <summary>
    /// Where a popup opens from, in device pixels: the input and caret of the target window, the
    /// window itself and the pointer. Empty rects mean unknown; External is false when the target
    /// is no other program's window.
    /// </summary>
    internal sealed class PopupAnchor
    {
        internal Rect Input, Caret, Owner;
        internal Point Pointer;
        internal bool External;
    }

    /// <summary>Pure placement calculations so collision behavior remains verifiable.</summary>
    internal static class PopupPosition
    {
        /// <summary>
        /// Rejects empty, zero-sized and infinite rectangles, so an unknown input or caret is
        /// skipped.
        /// </summary>
        private static bool Valid(Rect rect){return !rect.IsEmpty && rect.Width>0 && rect.Height>0 && !double.IsInfinity(rect.Width) && !double.IsInfinity(rect.Height);}
        private static double Overlap(Rect a,Rect b)
        {
            // Rect is a struct, so Intersect changes only this local copy.
            a.Intersect(b);
            return a.IsEmpty?0:a.Width*a.Height;
        }
        /// <summary>
        /// Yields candidates to the right of, left of, above and below area, each keeping the
        /// panel's size and its other coordinate.
        /// </summary>
        private static IEnumerable<Rect> Around(Rect panel,Rect area,double gap)
        {
            yield return new Rect(area.Right+gap,panel.Top,panel.Width,panel.Height);
            yield return new Rect(area.Left-panel.Width-gap,panel.Top,panel.Width,panel.Height);
            yield return new Rect(panel.Left,area.Top-panel.Height-gap,panel.Width,panel.Height);
            yield return new Rect(panel.Left,area.Bottom+gap,panel.Width,panel.Height);
        }
        internal static Rect Resolve(Rect preferred,Rect work,Rect input,Rect caret,Point fallback,double gap,bool autoAvoid=true)
        {
            var panel=MainWindow.FitWindowBounds(preferred,work);
            if(!autoAvoid)return panel;
            // When neither input nor caret is known, a 128 by 56 box centered on the pointer is
            // avoided instead.
            Rect avoid=Valid(input)?input:Valid(caret)?caret:new Rect(fallback.X-64,fallback.Y-28,128,56);
            if(!Valid(avoid) || Overlap(panel,avoid)==0)return panel;
            var candidates=Around(panel,avoid,gap).Select(r=>MainWindow.FitWindowBounds(r,work)).ToArray();
            var clear=candidates.Where(r=>Overlap(r,avoid)==0).ToArray();
            // The nearest clear side wins. Example: a panel at 650,240,500,780 over an input at
            // 700,800,520,180 with gap 12 gets an above candidate with top 8, a 232 px move. That
            // is shorter than the right candidate at x 1232 or the left one at x 188.
            if(clear.Length>0)return clear.OrderBy(r=>(r.TopLeft-panel.TopLeft).LengthSquared).First();
            var anchor=Valid(caret)?caret:new Rect(fallback.X-64,fallback.Y-28,128,56);
            // When the input is known, there is no caret and the pointer lies outside the input,
            // the result settles for the least overlap, then the shortest move.
            if(!Valid(caret) && !avoid.Contains(fallback))return candidates.OrderBy(r=>Overlap(r,avoid)).ThenBy(r=>(r.TopLeft-panel.TopLeft).LengthSquared).First();
            if(Overlap(panel,anchor)==0)return panel;
            // Otherwise the caret or pointer box is kept uncovered first, then overlap with the
            // input is reduced, then the move is kept short.
            return Around(panel,anchor,gap).Select(r=>MainWindow.FitWindowBounds(r,work)).ToArray().OrderBy(r=>Overlap(r,anchor)).ThenBy(r=>Overlap(r,avoid)).ThenBy(r=>(r.TopLeft-panel.TopLeft).LengthSquared).First();
        }
    }
}
