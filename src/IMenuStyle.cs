/*
 * Defines the contract each menu look fulfils so the hub can switch between radial and list
 * layouts over one flat favourites list, whose per-sector counts arrive in sectorSizes. A caller
 * sizes the window with GetWindowSize and maps canvas points to Form-local ones with
 * GetAnchorOffset. It then obtains item positions from ComputePoints and passes that same array to
 * HitTest, Render and RenderEdit, so indices line up with the item list. Tick advances animation
 * frame by frame, and edit mode adds the delete box from DeleteZoneRect.
 */
using System.Collections.Generic;
using System.Drawing;

namespace GHRadialDrawer
{
    /// <summary>High-level menu appearance: radial wheel or alphabetical list cards.</summary>
    internal enum MenuStyleKind { Radial, List }

    /// <summary>
    /// One flavor of the hub menu. Every style renders the *same* flat item list
    /// and handles edit-mode reveal/delete through the same members - only the
    /// spatial layout differs.
    /// </summary>
    internal interface IMenuStyle
    {
        string Name { get; }

        /* Widest number of sectors a hub can have under this style. */
        int MaxSectors { get; }

        /* Total window dimensions needed to lay out the current items. */
        SizeF GetWindowSize(List<FavoriteEntry> items, int[] sectorSizes);

        /*
         * Offset to ADD to a logical (canvas-space) point to get a Form-local
         * point.
         */
        PointF GetAnchorOffset(SizeF winSize);

        /* Canvas-space position of every item. */
        PointF[] ComputePoints(List<FavoriteEntry> items, int[] sectorSizes, PointF anchor, SizeF winSize);

        /* Item index under the given canvas-space position, or -1 if none. */
        int HitTest(PointF canvasPos, int[] sectorSizes, PointF[] points, PointF anchor, SizeF winSize);

        /* Which hub sector, and which position in it, a drag-drop position belongs to. */
        void DropTargetAt(PointF canvasPos, int[] sectorSizes, PointF anchor, SizeF winSize,
                          out int sector, out int posInSector);

        /* Paints the normal (non-editing) view. */
        void Render(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                    PointF[] points, int hoverIndex, int dropSector,
                    PointF anchor, SizeF winSize);

        /*
         * Advances one animation frame for the given cursor position. Returns
         * true if the caller should schedule another frame.
         */
        bool Tick(PointF canvasPos);

        /* Where the hover-to-delete box sits in edit mode. */
        RectangleF DeleteZoneRect(PointF anchor, SizeF winSize);

        /* Paints the edit-mode view - every item plus the delete box. */
        void RenderEdit(Graphics g, List<FavoriteEntry> items, int[] sectorSizes,
                        PointF[] points, int hoverIndex, int dropSector, bool overDelete,
                        PointF anchor, SizeF winSize, string hintOverride);

        /* Where a new item would be INSERTED at (sector, pos), in canvas space. */
        PointF GetInsertionPoint(int sector, int pos, int count, PointF anchor, SizeF winSize);
    }
}
