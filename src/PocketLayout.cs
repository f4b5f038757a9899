/*
 * Computes where shortcut icons and their labels sit inside two fixed pockets of the room picture,
 * Carpet and Balcony, and finds free spots for them. Item positions are stored as fractions of the
 * picture width and height. Every bounds method first runs a position through ClampPosition, so
 * drawing and hit-testing see the same clamped point. All sizes scale from PixelScale, so one
 * width and zoom give one cell size, and the clamping, overlap and grid code all share it. TryFind
 * places one item near a wanted spot, and TryReflow lays a whole zone out on a grid in reading
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SovietRoom {
  static class PocketLayout {
    /// <summary>
    /// These are the bounds used by NormalizeZoom; every stored or applied zoom passes through it,
    /// so values outside this range never reach the size math.
    /// </summary>
    internal const float MinimumZoom = 0.5f;
    internal const float MaximumZoom = 4f;

    /// <summary>
    /// Zero, NaN and infinities map to 1 rather than to a bound, so a missing or corrupt value
    /// means normal size. Anything else is clamped: 10 gives 4, and -3 gives 0.5.
    /// </summary>
    internal static float NormalizeZoom(float value) {
      if (value == 0f || float.IsNaN(value) || float.IsInfinity(value)) {
        return 1f;
      }
      return Math.Max(MinimumZoom, Math.Min(MaximumZoom, value));
    }

    /// <summary>
    /// The zone is checked before data, so an invalid zone throws even when data is null; a null
    /// data yields the default zoom of 1.
    /// </summary>
    internal static float GetZoom(RoomData data, ZoneId zone) {
      ValidateZone(zone);
      if (data == null) {
        return 1f;
      }
      return NormalizeZoom(zone == ZoneId.Carpet ? data.CarpetZoom : data.BalconyZoom);
    }

    /// <summary>
    /// The normalized value is stored, so RoomData never keeps a zoom that GetZoom would have to
    /// correct.
    /// </summary>
    internal static void SetZoom(RoomData data, ZoneId zone, float value) {
      ValidateZone(zone);
      if (data == null) {
        throw new ArgumentNullException("data");
      }
      if (zone == ZoneId.Carpet) {
        data.CarpetZoom = NormalizeZoom(value);
      } else {
        data.BalconyZoom = NormalizeZoom(value);
      }
    }

    /// <summary>
    /// The scale grows with width, with 2560 pixels as 1.0, but never drops below 0.65, and is then
    /// multiplied by zoom. Width 1920 at zoom 1 gives 0.75, and width 1280 gives 0.65 rather than
    /// 0.5. A width of 0 or less counts as 1.
    /// </summary>
    internal static float PixelScale(int width, float zoom) {
      return Math.Max(0.65f, Math.Max(1, width) / 2560f) * NormalizeZoom(zoom);
    }

    /// <summary>
    /// At width 2560 and zoom 1 this is 13.5; the floor of 9 keeps text from shrinking further when
    /// the scale is small.
    /// </summary>
    internal static float FontSize(int width, float zoom) {
      return Math.Max(9f, 13.5f * PixelScale(width, zoom));
    }

    static float IconSize(int width, float zoom) {
      return Math.Max(16f, 46f * PixelScale(width, zoom));
    }

    static float LabelWidth(int width, float zoom) {
      return Math.Max(58f, 84f * PixelScale(width, zoom));
    }

    /// <summary>
    /// At width 2560 and zoom 1 this is 13.5 times 2.4, which is 32.4.
    /// </summary>
    static float LabelHeight(int width, float zoom) {
      return FontSize(width, zoom) * 2.4f;
    }

    /// <summary>
    /// The cell holds the icon above its label, with padding. At width 2560 and zoom 1 the icon is
    /// 46 and the label width is 84, so the cell is 90 by 88.4. ClampPosition, BoundsAt, Fits and
    /// both grid layouts use this one size.
    /// </summary>
    static SizeF CellSize(int width, float zoom) {
      return new SizeF(
        Math.Max(IconSize(width, zoom), LabelWidth(width, zoom)) + 6f,
        IconSize(width, zoom) + 4f + LabelHeight(width, zoom) + 6f);
    }

    /// <summary>
    /// Pockets are fixed fractions of the picture, so they scale with it. Each edge is pulled in by
    /// 1 pixel and then by 6 more. The size is floored at 0, so a tiny picture yields an empty
    /// rectangle rather than a negative one. A width or height that is not positive counts as 1.
    /// </summary>
    internal static RectangleF PocketBounds(ZoneId zone, int width, int height) {
      ValidateZone(zone);
      width = Math.Max(1, width);
      height = Math.Max(1, height);
      float left, top, right, bottom;
      if (zone == ZoneId.Carpet) {
        left = 0.62966514f * width + 1f;
        right = 0.9796651f * width - 1f;
        top = 0.078639746f * height + 1f;
        bottom = 0.78533477f * height - 1f;
      } else {
        const double angle = 79d * Math.PI / 180d;
        left = 0.654f * width + 1f;
        right = (float)(0.84 - 0.186 * Math.Cos(angle) - 0.0042 * Math.Sin(angle)) * width - 1f;
        top = 0.527004f * height + 1f;
        bottom = 0.888f * height - 1f;
      }
      return new RectangleF(left + 6f, top + 6f,
        Math.Max(0f, right - left - 12f), Math.Max(0f, bottom - top - 12f));
    }

    /// <summary>
    /// Returns the icon center as fractions of width and height, moved so the whole cell stays
    /// inside the pocket. The vertical limits use the icon half plus 3, the same offset BoundsAt
    /// puts above the center. NaN or infinite input falls back to the pocket center. When the cell
    /// is larger than the pocket on an axis, that axis is centered instead of clamped.
    /// </summary>
    internal static PointF ClampPosition(ZoneId zone, float x, float y,
        int width, int height, float zoom) {
      width = Math.Max(1, width);
      height = Math.Max(1, height);
      RectangleF pocket = PocketBounds(zone, width, height);
      SizeF cell = CellSize(width, zoom);
      float iconHalf = IconSize(width, zoom) * 0.5f;
      float iconCenterOffsetY = iconHalf + 3f;
      float minX = pocket.Left + cell.Width * 0.5f;
      float maxX = pocket.Right - cell.Width * 0.5f;
      float minY = pocket.Top + iconCenterOffsetY;
      float maxY = pocket.Bottom - (cell.Height - iconCenterOffsetY);
      if (float.IsNaN(x) || float.IsInfinity(x)) {
        x = (minX + maxX) * 0.5f / width;
      }
      if (float.IsNaN(y) || float.IsInfinity(y)) {
        y = (minY + maxY) * 0.5f / height;
      }
      float px = minX <= maxX ? Math.Max(minX, Math.Min(maxX, x * width)) : (minX + maxX) * 0.5f;
      float py = minY <= maxY ? Math.Max(minY, Math.Min(maxY, y * height)) : (minY + maxY) * 0.5f;
      return new PointF(px / width, py / height);
    }

    /// <summary>
    /// Returns the icon square in pixels, centered on the clamped point.
    /// </summary>
    internal static RectangleF IconBounds(ShortcutItem item, int width, int height, float zoom) {
      PointF point = ClampPosition(item.Zone, item.X, item.Y, width, height, zoom);
      float size = IconSize(width, zoom);
      return new RectangleF(point.X * width - size * 0.5f,
        point.Y * height - size * 0.5f, size, size);
    }

    /// <summary>
    /// The label starts 4 pixels below the icon's bottom and is centered horizontally on the same
    /// point.
    /// </summary>
    internal static RectangleF LabelBounds(ShortcutItem item, int width, int height,
        float zoom) {
      PointF point = ClampPosition(item.Zone, item.X, item.Y, width, height, zoom);
      float labelWidth = LabelWidth(width, zoom);
      return new RectangleF(point.X * width - labelWidth * 0.5f,
        point.Y * height + IconSize(width, zoom) * 0.5f + 4f,
        labelWidth, LabelHeight(width, zoom));
    }

    internal static RectangleF ItemBounds(ShortcutItem item, int width, int height, float zoom) {
      PointF point = ClampPosition(item.Zone, item.X, item.Y, width, height, zoom);
      return BoundsAt(point, width, height, zoom);
    }

    /// <summary>
    /// Returns the full cell rectangle for a center point. Its top sits icon half plus 3 above the
    /// center, matching the offset that ClampPosition and the grid origins use.
    /// </summary>
    static RectangleF BoundsAt(PointF point, int width, int height, float zoom) {
      SizeF cell = CellSize(width, zoom);
      return new RectangleF(point.X * width - cell.Width * 0.5f,
        point.Y * height - IconSize(width, zoom) * 0.5f - 3f,
        cell.Width, cell.Height);
    }

    /// <summary>
    /// Edges that only touch, or intersections thinner than 0.01 pixel, do not count. This way,
    /// cells laid side by side exactly one cell width apart are not seen as overlapping.
    /// </summary>
    static bool Overlaps(RectangleF left, RectangleF right) {
      RectangleF overlap = RectangleF.Intersect(left, right);
      return overlap.Width > 0.01f && overlap.Height > 0.01f;
    }

    /// <summary>
    /// Returns false when not even one cell fits inside the pocket; both TryFind and TryReflow give
    /// up early on this.
    /// </summary>
    static bool Fits(ZoneId zone, int width, int height, float zoom) {
      RectangleF pocket = PocketBounds(zone, width, height);
      SizeF cell = CellSize(width, zoom);
      return cell.Width <= pocket.Width && cell.Height <= pocket.Height;
    }

    /// <summary>
    /// Tests the candidate cell against every other item in the same zone, at that item's clamped
    /// position. Nulls are skipped, and so is the item whose Id equals ignoreId, so a moved item
    /// does not collide with its own old place.
    /// </summary>
    static bool Vacant(
        IList<ShortcutItem> items, ZoneId zone, PointF point,
        string ignoreId, int width, int height, float zoom) {
      RectangleF candidate = BoundsAt(point, width, height, zoom);
      foreach (ShortcutItem other in items) {
        if (other == null || other.Zone != zone ||
            (ignoreId != null && other.Id == ignoreId)) {
          continue;
        }
        if (Overlaps(candidate, ItemBounds(other, width, height, zoom))) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Searches in three stages and stops at the first that succeeds: the wanted spot after
    /// clamping, then the nearest free grid cell, then positions lined up against pocket edges and
    /// existing items. Distances are squared pixel distances to the clamped wanted spot. On false,
    /// position is PointF.Empty; on true, it holds fractions of width and height.
    /// </summary>
    internal static bool TryFind(
        IList<ShortcutItem> items, ZoneId zone, float desiredX, float desiredY,
        string ignoreId, int width, int height, float zoom, out PointF position) {
      ValidateZone(zone);
      width = Math.Max(1, width);
      height = Math.Max(1, height);
      if (items == null) {
        throw new ArgumentNullException("items");
      }
      position = PointF.Empty;
      if (!Fits(zone, width, height, zoom)) {
        return false;
      }

      PointF desired = ClampPosition(zone, desiredX, desiredY, width, height, zoom);
      if (Vacant(items, zone, desired, ignoreId, width, height, zoom)) {
        position = desired;
        return true;
      }

      RectangleF pocket = PocketBounds(zone, width, height);
      SizeF cell = CellSize(width, zoom);
      // The grid counts whole cells only: a 400 by 300 pocket with 90 by 88.4 cells gives 4
      // columns and 3 rows. Fits has already made sure both are at least 1.
      int columns = (int)Math.Floor(pocket.Width / cell.Width);
      int rows = (int)Math.Floor(pocket.Height / cell.Height);
      double best = double.MaxValue;
      float firstX = pocket.Left + cell.Width * 0.5f;
      float firstY = pocket.Top + IconSize(width, zoom) * 0.5f + 3f;

      // The scan is row-major, and only a strictly smaller distance replaces the best, so on a tie
      // the earliest cell in reading order wins.
      for (int row = 0; row < rows; row++) {
        for (int column = 0; column < columns; column++) {
          PointF candidate = new PointF(
            (firstX + column * cell.Width) / width,
            (firstY + row * cell.Height) / height);
          if (!Vacant(items, zone, candidate, ignoreId, width, height, zoom)) {
            continue;
          }
          double dx = (candidate.X - desired.X) * width;
          double dy = (candidate.Y - desired.Y) * height;
          double distance = dx * dx + dy * dy;
          if (distance < best) {
            best = distance;
            position = candidate;
          }
        }
      }
      if (best < double.MaxValue) {
        return true;
      }

      // All grid cells can be blocked by items sitting at off-grid positions. This stage therefore
      // tries x and y values that would put a cell just beside, above or below each existing item,
      // plus the pocket edges and the wanted spot, in every combination.
      List<float> xCandidates = new List<float>();
      List<float> yCandidates = new List<float>();
      xCandidates.Add(firstX);
      xCandidates.Add(pocket.Right - cell.Width * 0.5f);
      xCandidates.Add(desired.X * width);
      yCandidates.Add(firstY);
      yCandidates.Add(pocket.Bottom - cell.Height + IconSize(width, zoom) * 0.5f + 3f);
      yCandidates.Add(desired.Y * height);
      // Other items' cells are computed once here, so the inner loop does not rebuild them for
      // each candidate.
      List<RectangleF> existing = new List<RectangleF>();
      foreach (ShortcutItem other in items) {
        if (other == null || other.Zone != zone ||
            (ignoreId != null && other.Id == ignoreId)) {
          continue;
        }
        RectangleF rectangle = ItemBounds(other, width, height, zoom);
        existing.Add(rectangle);
        xCandidates.Add(rectangle.Left - cell.Width * 0.5f);
        xCandidates.Add(rectangle.Right + cell.Width * 0.5f);
        yCandidates.Add(rectangle.Top - cell.Height + IconSize(width, zoom) * 0.5f + 3f);
        yCandidates.Add(rectangle.Bottom + IconSize(width, zoom) * 0.5f + 3f);
      }

      foreach (float px in xCandidates) {
        // Values that would push the cell outside the pocket are dropped; these limits match
        // ClampPosition's.
        if (px < firstX || px > pocket.Right - cell.Width * 0.5f) continue;
        foreach (float py in yCandidates) {
          if (py < firstY || py > pocket.Bottom - cell.Height + IconSize(width, zoom) * 0.5f + 3f) continue;
          double dx = px - desired.X * width;
          double dy = py - desired.Y * height;
          double distance = dx * dx + dy * dy;
          // The distance is checked before the overlap test, so distant candidates skip the
          // costlier scan of existing rectangles.
          if (distance >= best) {
            continue;
          }
          PointF candidate = new PointF(px / width, py / height);
          RectangleF bounds = BoundsAt(candidate, width, height, zoom);
          bool occupied = false;
          foreach (RectangleF rectangle in existing) {
            if (Overlaps(bounds, rectangle)) {
              occupied = true;
              break;
            }
          }
          if (!occupied) {
            best = distance;
            position = candidate;
          }
        }
      }
      return best < double.MaxValue;
    }

    /// <summary>
    /// Lays all items of one zone on the pocket grid, in reading order of their current positions,
    /// and returns the new positions by Id; the items themselves are not modified. An empty zone
    /// succeeds with no positions, and a single item keeps its clamped spot. False means the pocket
    /// cannot hold one cell, or holds fewer cells than items.
    /// </summary>
    internal static bool TryReflow(
        IList<ShortcutItem> items, ZoneId zone, int width, int height, float zoom,
        out Dictionary<string, PointF> positions) {
      ValidateZone(zone);
      width = Math.Max(1, width);
      height = Math.Max(1, height);
      if (items == null) {
        throw new ArgumentNullException("items");
      }
      positions = new Dictionary<string, PointF>(StringComparer.Ordinal);
      List<ShortcutItem> zoneItems = new List<ShortcutItem>();
      foreach (ShortcutItem item in items) {
        if (item != null && item.Zone == zone) {
          zoneItems.Add(item);
        }
      }
      if (zoneItems.Count == 0) {
        return true;
      }
      if (!Fits(zone, width, height, zoom)) {
        return false;
      }
      if (zoneItems.Count == 1) {
        ShortcutItem single = zoneItems[0];
        positions.Add(single.Id, ClampPosition(zone, single.X, single.Y, width, height, zoom));
        return true;
      }

      RectangleF pocket = PocketBounds(zone, width, height);
      SizeF cell = CellSize(width, zoom);
      int columns = (int)Math.Floor(pocket.Width / cell.Width);
      int rows = (int)Math.Floor(pocket.Height / cell.Height);
      // The product is taken as long so that very large counts cannot overflow int and pass the
      // check.
      if ((long)columns * rows < zoneItems.Count) {
        return false;
      }

      // Items are sorted by Y, then X, then ordinal Id. They keep roughly their visual order, and
      // equal positions still get a repeatable order.
      zoneItems.Sort(delegate(ShortcutItem left, ShortcutItem right) {
        int byY = left.Y.CompareTo(right.Y);
        if (byY != 0) {
          return byY;
        }
        int byX = left.X.CompareTo(right.X);
        if (byX != 0) {
          return byX;
        }
        return StringComparer.Ordinal.Compare(left.Id, right.Id);
      });

      float firstX = pocket.Left + cell.Width * 0.5f;
      float firstY = pocket.Top + IconSize(width, zoom) * 0.5f + 3f;
      // The index fills rows left to right: with 3 columns, index 4 goes to column 1 of row 1.
      // Dictionary.Add throws on a duplicate or null Id.
      for (int index = 0; index < zoneItems.Count; index++) {
        positions.Add(zoneItems[index].Id, new PointF(
          (firstX + index % columns * cell.Width) / width,
          (firstY + index / columns * cell.Height) / height));
      }
      return true;
    }

    /// <summary>
    /// The internal methods that take a zone reach this check, directly or through PocketBounds.
    /// Any value other than Carpet or Balcony throws ArgumentOutOfRangeException.
    /// </summary>
    static void ValidateZone(ZoneId zone) {
      if (zone != ZoneId.Carpet && zone != ZoneId.Balcony) {
        throw new ArgumentOutOfRangeException("zone");
      }
    }
  }
}
