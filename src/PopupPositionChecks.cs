/*
 * Exercises PopupPosition.Resolve and MainWindow.FitWindowBounds with fixed rectangles in device
 * pixels and reports each result through the check callback. Cases cover avoiding an input on each
 * screen edge, disabled avoidance, negative monitor origins, and full-screen editors with and
 * without a caret. They also cover a work area smaller than the panel and a matrix of DPI scales.
 * Two Preferences round trips through Codec cover older JSON and remembered placement values.
 */
using System;
using System.Text;
using System.Windows;

namespace BelvoFen
{
    internal static class PopupPositionChecks
    {
        internal static void Run(Action<bool,string> check)
        {
            var work=new Rect(0,0,1920,1040);
            var input=new Rect(700,800,520,180);
            var preferred=new Rect(650,240,500,780);
            var fallback=new Point(900,900);
            // Rectangles that only touch count as separate, since their intersection has zero
            // area.
            Func<Rect,Rect,bool> separate=(a,b)=>{a.Intersect(b);return a.IsEmpty || a.Width*a.Height==0;};
            Rect moved=PopupPosition.Resolve(preferred,work,input,Rect.Empty,fallback,12);
            check(work.Contains(moved) && separate(moved,input),"Popup moves away from an overlapped input field");
            check(PopupPosition.Resolve(preferred,work,input,Rect.Empty,fallback,12,false)==preferred,"Disabled avoidance preserves the fixed position even when it overlaps an input");
            Rect trimmed=PopupPosition.Resolve(new Rect(1800,900,500,780),work,input,Rect.Empty,fallback,12,false);
            // The popup overflows 380 px past the right and 640 px past the bottom. Clamping to
            // the work area alone therefore gives 1420,260, which is 1920-500 and 1040-780.
            check(trimmed==new Rect(1420,260,500,780),"Fixed popup is adjusted only to stay in the display work area");
            var older=Codec.Decode<Preferences>(Encoding.UTF8.GetBytes("{\"PopupPlacement\":\"记住位置\"}"));
            // JSON without AutoAvoidInput must not read as false; either null or true passes.
            check(older.AutoAvoidInput!=false,"Older settings keep automatic avoidance enabled without a migration reset");
            // A negative physical X must survive encoding unchanged, alongside the fixed-position
            // mode.
            var rememberedOnly=Codec.Decode<Preferences>(Codec.Encode(new Preferences{AutoAvoidInput=false,PopupPlacement="记住位置",HasPanelPosition=true,LastPanelX=200,LastPanelY=100,LastPanelPixelX=-1800,LastPanelPixelY=125}));
            check(rememberedOnly.AutoAvoidInput==false && rememberedOnly.PopupPlacement=="记住位置" && rememberedOnly.LastPanelPixelX==-1800 && rememberedOnly.LastPanelPixelY==125,"Fixed-position mode and physical monitor coordinates survive serialization");
            var unobstructed=new Rect(20,20,500,780);
            check(PopupPosition.Resolve(unobstructed,work,input,Rect.Empty,fallback,12)==unobstructed,"An unobstructed remembered popup position is preserved");
            input=new Rect(0,920,1920,120);
            moved=PopupPosition.Resolve(preferred,work,input,Rect.Empty,fallback,12);
            check(separate(moved,input) && moved.Bottom<=input.Top,"Bottom-wide input leaves popup above it");
            input=new Rect(0,0,1920,120);
            moved=PopupPosition.Resolve(new Rect(700,0,500,780),work,input,Rect.Empty,new Point(900,50),12);
            check(separate(moved,input) && moved.Top>=input.Bottom,"Top-wide input leaves popup below it");
            input=new Rect(1300,100,620,780);
            moved=PopupPosition.Resolve(new Rect(1420,100,500,780),work,input,Rect.Empty,new Point(1500,300),12);
            check(separate(moved,input) && moved.Right<=input.Left,"Right-edge input uses available space on its left");
            input=new Rect(0,100,620,780);
            moved=PopupPosition.Resolve(new Rect(0,100,500,780),work,input,Rect.Empty,new Point(100,300),12);
            check(separate(moved,input) && moved.Left>=input.Right,"Left-edge input uses available space on its right");
            var negativeWork=new Rect(-1920,-300,1920,1040);
            input=new Rect(-1100,450,600,200);
            moved=PopupPosition.Resolve(new Rect(-1150,-40,500,780),negativeWork,input,Rect.Empty,new Point(-900,500),12);
            check(negativeWork.Contains(moved) && separate(moved,input),"Input avoidance supports negative monitor coordinates");
            var caret=new Rect(960,900,2,22);
            // The input equals the whole work area, so no side can be clear, and the valid caret
            // becomes the anchor that must stay uncovered.
            moved=PopupPosition.Resolve(new Rect(700,240,500,780),work,work,caret,new Point(100,100),12);
            check(work.Contains(moved) && separate(moved,caret),"Full-screen editor protects the caret line when the whole input cannot fit beside popup");
            // With no caret and the pointer inside the full-screen input, Resolve falls back to
            // the 128 by 56 pointer box, and the result must not contain the pointer.
            moved=PopupPosition.Resolve(new Rect(700,240,500,780),work,work,Rect.Empty,fallback,12);
            check(work.Contains(moved) && !moved.Contains(fallback),"Unknown caret in full-screen editor keeps the pointer visible");
            var small=new Rect(0,0,420,380);
            // The work area is smaller than the 500 by 780 panel, so the result is expected to
            // shrink to exactly 420 by 380 while overlap stays unavoidable.
            moved=PopupPosition.Resolve(preferred,small,new Rect(0,0,420,380),new Rect(200,200,2,20),new Point(200,200),12);
            check(small.Contains(moved) && moved.Width==420 && moved.Height==380,"Unavoidable overlap on a small display stays within its work area");
            var hiDpi=new Rect(0,0,3840,2080);
            input=new Rect(1400,1600,1040,360);
            moved=PopupPosition.Resolve(new Rect(1300,480,1000,1560),hiDpi,input,Rect.Empty,new Point(1800,1800),24);
            check(hiDpi.Contains(moved) && separate(moved,input),"Placement uses physical pixels at 200 percent DPI");
            bool grows=true,shifts=true;
            foreach(double scale in new[]{1.0,1.25,1.5,2.0})
            {
                foreach(double origin in new[]{0.0,-1920.0})
                {
                    // The monitor and both placements are scaled together, with origins at 0 and
                    // at -1920 times the scale.
                    var monitor=new Rect(origin*scale,-200*scale,1920*scale,1040*scale);
                    var midPlace=new Rect(monitor.Left+20*scale,monitor.Top+30*scale,1000*scale,650*scale);
                    var kept=MainWindow.FitWindowBounds(midPlace,monitor);
                    grows&=monitor.Contains(kept) && kept.Left==midPlace.Left && kept.Top==midPlace.Top;
                    // Starting 520 scaled pixels from the right edge, a 1000-wide window overflows
                    // by 480 scaled pixels. Fitting must shift it exactly that far, so its right
                    // edge meets the monitor's while its top stays put.
                    var edgePlace=new Rect(monitor.Right-520*scale,monitor.Top+30*scale,1000*scale,650*scale);
                    kept=MainWindow.FitWindowBounds(edgePlace,monitor);
                    shifts&=monitor.Contains(kept) && kept.Right==monitor.Right && kept.Top==edgePlace.Top;
                }
            }
            check(grows,"Dual preview keeps the left edge when expansion fits across monitor origins and DPI scales");
            check(shifts,"Dual preview shifts left only as far as the right display boundary requires at 100 to 200 percent DPI");
            bool stress=true;
            foreach(double scale in new[]{1.0,1.25,1.5,2.0})
            foreach(int i in new[]{0,1,2})
            {
                var stressWork=new Rect(-1920*scale,0,1920*scale,1040*scale);
                // Inputs start at scaled x -1860, -1260 and -660 across the left monitor, and the
                // pointer sits 20 unscaled pixels inside each input.
                var inputRect=new Rect((-1860+i*600)*scale,800*scale,500*scale,100*scale);
                var place=PopupPosition.Resolve(new Rect(inputRect.Left,240*scale,500*scale,780*scale),stressWork,inputRect,Rect.Empty,new Point(inputRect.Left+20,inputRect.Top+20),12*scale);
                stress&=stressWork.Contains(place) && separate(place,inputRect);
            }
            check(stress,"Placement matrix preserves input visibility across monitor positions and DPI scales");
        }
    }
}
