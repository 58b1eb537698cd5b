using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Garvora.Delivery.Models;
using Garvora.UI.Theme;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Garvora.Delivery.Windows.Map;

/// <summary>Native WPF delivery map: raster OSM tiles provided by
/// <see cref="OsmTileCache"/>, mouse pan / wheel zoom, route polyline, and vector-drawn numbered
/// stop markers hit-tested in WPF. All positions are computed from <c>ActualWidth/Height</c>, and
/// the view is laid out again whenever the size changes.</summary>
public sealed class CourierMap : Grid
{
  public const int MinZoom = 2;
  public const int MaxZoom = 19;
  public const int SinglePointZoom = 16;
  private const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
  private const double FitPadding = 48;

  private readonly OsmTileCache _tileCache = new(
    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvora", "tiles"),
    "Garvora-Courier/1.0");
  private readonly Canvas _tiles = new();
  private readonly Canvas _routeLayer = new();
  private readonly Canvas _markers = new();
  private readonly Canvas _meLayer = new();
  private readonly Polyline _route = new() { Stroke = Rgb(0x2563EB), StrokeThickness = 4.5, StrokeLineJoin = PenLineJoin.Round };
  private readonly Ellipse _accuracy = new() { Fill = Rgb(0x3B82F6, 0.12), Stroke = Rgb(0x3B82F6, 0.4), StrokeThickness = 1 };
  private readonly Grid _me;
  private readonly RotateTransform _meRotation = new(0, 22, 22);
  private readonly Polygon _meArrow;
  /// <summary>
  /// Slots are keyed by "zoom/unwrapped x/y". A zoom change makes every old key unneeded, and those
  /// slots are removed.
  /// </summary>
  private readonly Dictionary<string, TileSlot> _slots = [];
  private readonly List<Placed> _placed = [];
  private readonly Button _zoomIn;
  private readonly Button _zoomOut;
  private readonly Button _toMe;
  private readonly Button _fitAll;

  private IReadOnlyList<LatLng> _routePoints = Array.Empty<LatLng>();
  private IReadOnlyList<MapStop> _stops = Array.Empty<MapStop>();
  private LatLng? _myPosition;
  private double? _myAccuracyM;
  private Point _dragFrom;
  private bool _dragging, _moved;
  // True after programmatic fit/center until the user pans or zooms; lets a late GPS fix or SetStops
  // refit instead of leaving the map on the fallback world view.
  private bool _userMoved;
  private bool _fitPending;
  private int _wheel;
  private string _zoomInLabel = "Zoom in";
  private string _zoomOutLabel = "Zoom out";
  private string _myLocationLabel = "My location";
  private string _fitAllLabel = "Fit all stops";

  public CourierMap()
  {
    (_me, _meArrow) = MeMarker(_meRotation);
    ClipToBounds = true;
    Focusable = true;
    AutomationProperties.SetName(this, "Delivery map");

    var canvas = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    canvas.Children.Add(_tiles);
    canvas.Children.Add(_routeLayer);
    canvas.Children.Add(_markers);
    canvas.Children.Add(_meLayer);
    _routeLayer.Children.Add(_route);
    _meLayer.Children.Add(_accuracy);
    _meLayer.Children.Add(_me);
    Children.Add(canvas);

    _zoomIn = MapButton(GarvoraIcons.ZoomIn, () => { _userMoved = true; ZoomBy(1); });
    _zoomOut = MapButton(GarvoraIcons.ZoomOut, () => { _userMoved = true; ZoomBy(-1); });
    _toMe = MapButton(GarvoraIcons.CrosshairGps, CenterOnMe);
    _fitAll = MapButton(GarvoraIcons.FitPage, () => FitAll());
    Children.Add(Controls());
    Children.Add(Attribution());

    ApplyLabels();
    SizeChanged += (_, _) =>
    {
      // A fit requested before layout is done here, once the control has a real size.
      if (_fitPending && ActualWidth > 0 && ActualHeight > 0)
        FitAllCore(includeMe: true, userInitiated: false);
      else Update();
    };
  }

  /// <summary>Map center and zoom; change them with <see cref="SetView"/>.</summary>
  public double Lat { get; private set; }
  public double Lng { get; private set; }
  public int Zoom { get; private set; }

  public IReadOnlyList<LatLng> Route => _routePoints;
  public IReadOnlyList<MapStop> Stops => _stops;
  public LatLng? MyPosition => _myPosition;

  /// <summary>Whether <see cref="SetRoute"/> and <see cref="SetStops"/> refit the view to all pins
  /// until the user moves the map. Off by default.</summary>
  public bool AutoFit { get; set; }

  /// <summary>When non-empty, each stop marker <see cref="AutomationProperties.AutomationId"/> is this
  /// prefix followed by the stop id (e.g. "Desktop.Stop." + order id).</summary>
  public string StopTestIdPrefix { get; set; } = "";

  public string ZoomInLabel
  {
    get => _zoomInLabel;
    set { _zoomInLabel = value; ApplyLabels(); }
  }

  public string ZoomOutLabel
  {
    get => _zoomOutLabel;
    set { _zoomOutLabel = value; ApplyLabels(); }
  }

  public string MyLocationLabel
  {
    get => _myLocationLabel;
    set { _myLocationLabel = value; ApplyLabels(); }
  }

  public string FitAllLabel
  {
    get => _fitAllLabel;
    set { _fitAllLabel = value; ApplyLabels(); }
  }

  /// <summary>Fires whenever the center or zoom changes.</summary>
  public event Action? ViewChanged;

  /// <summary>Fires when a stop marker is chosen, with its <see cref="MapStop.Id"/>.</summary>
  public event Action<string>? StopClicked;

  /// <summary>Fires when the map background is clicked (not dragged), so unselect is possible.</summary>
  public event Action? BackgroundClicked;

  /// <summary>Fires when the my-location control is pressed, to request a fix.</summary>
  public event Action? MyLocationRequested;

  public void SetRoute(IReadOnlyList<LatLng>? points)
  {
    // A route of fewer than two points cannot form a line and is stored as empty.
    _routePoints = points is { Count: >= 2 } ? points : [];
    PlaceRoute();
    MaybeAutoFit();
  }

  public void SetStops(IReadOnlyList<MapStop>? stops)
  {
    _stops = stops ?? Array.Empty<MapStop>();
    _markers.Children.Clear();
    _placed.Clear();
    // Ordering by Selected adds selected stops last, so they are drawn above the others. OrderBy
    // is stable, so the remaining order is kept.
    foreach (var s in _stops.OrderBy(s => s.Selected))
    {
      var el = StopMarker(s);
      _placed.Add(new Placed(el, s.Position, el.Width, el.Height));
      _markers.Children.Add(el);
    }

    PlaceMarkers();
    MaybeAutoFit();
  }

  /// <summary>Update the courier's own position (heading in degrees, null to hide the arrow), drawn as a
  /// dot with a heading arrow plus an accuracy ring. Pass null to remove it entirely.</summary>
  public void SetMyLocation(LatLng? position, double? headingDeg = null, double? accuracyM = null)
  {
    _myPosition = position;
    // Accuracy outside (0, 5000) m is treated as unknown, and no ring is drawn.
    _myAccuracyM = accuracyM is > 0 and < 5000 ? accuracyM : null;
    var hasHeading = headingDeg is { } h && !double.IsNaN(h);
    _meArrow.Visibility = hasHeading ? Visibility.Visible : Visibility.Collapsed;
    if (hasHeading) _meRotation.Angle = headingDeg!.Value;
    PlaceMe();
  }

  public void SetView(double lat, double lng, int zoom)
  {
    // Latitude is clamped to the Web Mercator limit, where the projected world is square.
    // Longitude is left as is because tile placement and ToScreen wrap it.
    Lat = Math.Clamp(lat, -85.05112878, 85.05112878);
    Lng = lng;
    Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
    Update();
    ViewChanged?.Invoke();
  }

  /// <summary>Frame every stop, the route and, when requested, the courier.</summary>
  public void FitAll(bool includeMe = true) => FitAllCore(includeMe, userInitiated: true);

  private void FitAllCore(bool includeMe, bool userInitiated)
  {
    var all = new List<LatLng>(_stops.Count + _routePoints.Count + 1);
    all.AddRange(_stops.Select(s => s.Position));
    all.AddRange(_routePoints);
    if (includeMe && _myPosition is { } me) all.Add(me);
    // With no stops, route or position, the current view is left untouched.
    if (all.Count == 0) return;
    if (ActualWidth <= 0 || ActualHeight <= 0)
    {
      // With no size there is nothing to fit into. The fit is remembered and runs on the first
      // SizeChanged.
      _fitPending = true;
      return;
    }
    _fitPending = false;
    // An explicit fit hands the view back to auto-fit, so later SetStops or SetRoute calls may
    // refit again.
    if (userInitiated) _userMoved = false;
    Fit(all);
  }

  /// <summary>Frame the given points, zooming in no further than <paramref name="maxZoom"/>.</summary>
  public void Fit(IReadOnlyCollection<LatLng> points, int maxZoom = 17)
  {
    if (points.Count == 0) return;
    var first = points.First();
    // Coincident points would never fail the fit test and would zoom in to maxZoom, so they get a
    // fixed zoom instead.
    if (points.All(p => Math.Abs(p.Lat - first.Lat) < 1e-7 && Math.Abs(p.Lng - first.Lng) < 1e-7))
    {
      SetView(first.Lat, first.Lng, Math.Min(SinglePointZoom, maxZoom));
      return;
    }

    // The padded area is kept at least 120 px on each side, so a tiny control still gets a
    // sensible zoom.
    var width = Math.Max(ActualWidth - FitPadding * 2, 120);
    var height = Math.Max(ActualHeight - FitPadding * 2, 120);
    var z = Math.Clamp(maxZoom, MinZoom, MaxZoom);
    // The loop stops at MinZoom even if the points still don't fit.
    while (z > MinZoom)
    {
      var px = points.Select(p => MapProjection.ToWorld(p.Lat, p.Lng, z)).ToList();
      if (px.Max(p => p.X) - px.Min(p => p.X) <= width && px.Max(p => p.Y) - px.Min(p => p.Y) <= height) break;
      z--;
    }

    var px2 = points.Select(p => MapProjection.ToWorld(p.Lat, p.Lng, z)).ToList();
    // The centre is the middle of the pixel bounding box at the chosen zoom, not the middle of the
    // lat/lng range, because Mercator stretches latitude.
    var center = MapProjection.FromWorld(new Point((px2.Min(p => p.X) + px2.Max(p => p.X)) / 2, (px2.Min(p => p.Y) + px2.Max(p => p.Y)) / 2), z);
    SetView(center.Lat, center.Lng, z);
  }

  public void CenterOnMe()
  {
    if (_myPosition is { } p)
    {
      _userMoved = true;
      // Max keeps the current zoom when it is already closer than SinglePointZoom.
      SetView(p.Lat, p.Lng, Math.Max(Zoom, SinglePointZoom));
    }
    // This is raised even without a known position, so the caller can request a fix.
    MyLocationRequested?.Invoke();
  }

  /// <summary>Zoom by <paramref name="delta"/> keeping the point under <paramref name="anchor"/> (canvas
  /// coordinates, null = center) pinned in place.</summary>
  public void ZoomBy(int delta, Point? anchor = null)
  {
    var to = Math.Clamp(Zoom + delta, MinZoom, MaxZoom);
    if (to == Zoom) return;
    var a = anchor ?? new Point(ActualWidth / 2, ActualHeight / 2);
    var (lat, lng) = FromScreen(a);
    var world = MapProjection.ToWorld(lat, lng, to);
    // This keeps the anchor fixed on screen. The anchor's world point at the new zoom is shifted
    // back by its offset from the view centre. For example, an anchor 100 px right of centre gives
    // a new centre 100 world px left of the anchor.
    var center = MapProjection.FromWorld(new Point(world.X - (a.X - ActualWidth / 2), world.Y - (a.Y - ActualHeight / 2)), to);
    SetView(center.Lat, center.Lng, to);
  }

  /// <summary>Canvas → lat/lng using the current view.</summary>
  public (double Lat, double Lng) FromScreen(Point p)
  {
    var c = MapProjection.ToWorld(Lat, Lng, Zoom);
    return MapProjection.FromWorld(new Point(c.X + p.X - ActualWidth / 2, c.Y + p.Y - ActualHeight / 2), Zoom);
  }

  /// <summary>Lat/lng → canvas coordinates using the current view. Longitude is wrapped to the
  /// nearest world copy, matching <see cref="Update"/>'s tile placement.</summary>
  public Point ToScreen(double lat, double lng)
  {
    var c = MapProjection.ToWorld(Lat, Lng, Zoom);
    var p = MapProjection.ToWorld(lat, lng, Zoom);
    var world = MapProjection.WorldSize(Zoom);
    var dx = p.X - c.X;
    // This picks the nearest world copy, so a point just across the antimeridian lands beside the
    // centre and not a full world width away.
    if (dx > world / 2) dx -= world;
    else if (dx < -world / 2) dx += world;
    return new Point(dx + ActualWidth / 2, p.Y - c.Y + ActualHeight / 2);
  }

  /// <summary>Auto-fit runs only until the view is anchored by the user —
  /// otherwise a late stop or route load would yank their pan away.</summary>
  private void MaybeAutoFit()
  {
    if (AutoFit && !_userMoved) FitAllCore(includeMe: true, userInitiated: false);
  }

  private void PanBy(double dx, double dy)
  {
    var c = MapProjection.ToWorld(Lat, Lng, Zoom);
    (Lat, Lng) = MapProjection.FromWorld(new Point(c.X - dx, c.Y - dy), Zoom);
    Update();
    ViewChanged?.Invoke();
  }

  /// <summary>Reposition tiles, the route, markers and my-location from the current view.</summary>
  private void Update()
  {
    UpdateTiles();
    PlaceRoute();
    PlaceMarkers();
    PlaceMe();
  }

  private void UpdateTiles()
  {
    var w = ActualWidth;
    var h = ActualHeight;
    if (w <= 0 || h <= 0) return;
    var z = Zoom;
    // The number of tiles per axis at this zoom is 2^z.
    var size = 1 << z;
    var center = MapProjection.ToWorld(Lat, Lng, z);
    var left = center.X - w / 2;
    var top = center.Y - h / 2;
    var x0 = (int)Math.Floor(left / 256d);
    var x1 = (int)Math.Floor((left + w) / 256d);
    // Rows are clamped to 0..size-1 because there are no tiles past the poles. Columns are not
    // clamped, so the map repeats horizontally.
    var y0 = Math.Max(0, (int)Math.Floor(top / 256d));
    var y1 = Math.Min(size - 1, (int)Math.Floor((top + h) / 256d));
    var needed = new HashSet<string>();
    for (var x = x0; x <= x1; x++)
      for (var y = y0; y <= y1; y++)
      {
        var key = $"{z}/{x}/{y}";
        needed.Add(key);
        if (!_slots.TryGetValue(key, out var slot))
        {
          slot = new TileSlot(new Border { Width = 256, Height = 256 });
          _slots[key] = slot;
          _tiles.Children.Add(slot.El);
        }

        Canvas.SetLeft(slot.El, x * 256d - left);
        Canvas.SetTop(slot.El, y * 256d - top);
        // The slot key keeps the unwrapped x so each visible world copy gets its own slot. Only
        // the fetch uses x wrapped into 0..size-1; for example, at zoom 2 (size 4) a column x = -1
        // fetches tile 3.
        if (!slot.Loaded && !slot.Pending) Request(slot, key, z, ((x % size) + size) % size, y);
      }

    // Drop slots that scrolled out of view so memory stays bounded while panning.
    foreach (var key in _slots.Keys.Where(k => !needed.Contains(k)).ToList())
    {
      _tiles.Children.Remove(_slots[key].El);
      _slots.Remove(key);
    }
  }

  /// <summary>Show the tile if cached. Otherwise stretch a cached parent tile one zoom out over the
  /// hole, and fetch the real tile async.</summary>
  private void Request(TileSlot slot, string key, int z, int x, int y)
  {
    var bmp = _tileCache.Cached(z, x, y);
    if (bmp is not null)
    {
      slot.El.Background = Full(bmp);
      slot.Loaded = true;
      return;
    }

    if (z > 0)
    {
      var parent = _tileCache.Cached(z - 1, x / 2, y / 2);
      if (parent is not null)
      {
        // The parent covers a 2×2 block of children, so x%2 and y%2 pick the quarter. For example,
        // tile (5,2) uses parent (2,1) with the viewbox starting at (0.5, 0). x here is already
        // wrapped and non-negative, so % gives 0 or 1.
        ImageBrush brush = new(parent) { Viewbox = new Rect(x % 2 * 0.5, y % 2 * 0.5, 0.5, 0.5), ViewboxUnits = BrushMappingMode.RelativeToBoundingBox };
        brush.Freeze();
        slot.El.Background = brush;
      }
    }

    slot.Pending = true;
    _ = LoadAsync(slot, key, z, x, y);
  }

  private async Task LoadAsync(TileSlot slot, string key, int z, int x, int y)
  {
    BitmapSource? bmp;
    try
    {
      // wanted compares the slot instance, not just the key. A slot dropped and then
      // recreated under the same key no longer counts as wanted. _slots is read on the dispatcher
      // thread.
      bmp = await _tileCache.GetAsync(z, x, y, wanted: () => Dispatcher.Invoke(() => _slots.TryGetValue(key, out var s) && s == slot));
    }
    catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
    {
      bmp = null;
    }

    await Dispatcher.InvokeAsync(() =>
    {
      // Pending is cleared even when nothing loaded, so the next UpdateTiles requests the tile
      // again.
      slot.Pending = false;
      if (bmp is null) return;
      slot.El.Background = Full(bmp);
      slot.Loaded = true;
    });
  }

  private static ImageBrush Full(BitmapSource bmp)
  {
    var brush = new ImageBrush(bmp);
    brush.Freeze();
    return brush;
  }

  private void PlaceRoute()
  {
    // Without a width, ToScreen has no valid centre, so the line is cleared.
    if (_routePoints.Count < 2 || ActualWidth <= 0)
    {
      _route.Points = new PointCollection();
      return;
    }

    PointCollection pts = new(_routePoints.Count);
    foreach (var p in _routePoints) pts.Add(ToScreen(p.Lat, p.Lng));
    pts.Freeze();
    _route.Points = pts;
  }

  /// <summary>A stop pin plus the world point it anchors to.</summary>
  private sealed record Placed(FrameworkElement Visual, LatLng At, double Width, double Height);

  private sealed class TileSlot
  {
    public bool Loaded;
    public bool Pending;

    public TileSlot(Border el)
    {
      El = el;
    }

    public Border El { get; }
  }

  private void PlaceMarkers()
  {
    var w = ActualWidth;
    var h = ActualHeight;
    foreach (var m in _placed)
    {
      var p = ToScreen(m.At.Lat, m.At.Lng);
      // Markers stay visible within one marker size beyond each edge, so a pin straddling the
      // border is still drawn.
      var visible = p.X > -m.Width && p.Y > -m.Height && p.X < w + m.Width && p.Y < h + m.Height;
      m.Visual.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
      if (!visible) continue;
      Canvas.SetLeft(m.Visual, p.X - m.Width / 2);
      Canvas.SetTop(m.Visual, p.Y - m.Height / 2);
    }
  }

  private void PlaceMe()
  {
    if (_myPosition is not { } me || ActualWidth <= 0)
    {
      _me.Visibility = Visibility.Collapsed;
      _accuracy.Visibility = Visibility.Collapsed;
      return;
    }

    var p = ToScreen(me.Lat, me.Lng);
    _me.Visibility = Visibility.Visible;
    Canvas.SetLeft(_me, p.X - _me.Width / 2);
    Canvas.SetTop(_me, p.Y - _me.Height / 2);

    var r = (_myAccuracyM ?? 0) / MapProjection.MetersPerPixel(me.Lat, Zoom);
    // The ring is hidden below a 12 px radius, where it would sit under the dot. It is also hidden
    // above four times the larger view side, where it would cover everything.
    if (r < 12 || r > 4 * Math.Max(ActualWidth, ActualHeight))
    {
      _accuracy.Visibility = Visibility.Collapsed;
      return;
    }
    _accuracy.Visibility = Visibility.Visible;
    _accuracy.Width = _accuracy.Height = r * 2;
    Canvas.SetLeft(_accuracy, p.X - r);
    Canvas.SetTop(_accuracy, p.Y - r);
  }

  private FrameworkElement StopMarker(MapStop s)
  {
    var size = s.Selected ? 38d : 30;
    var (fill, stroke, label, fg) = s.Kind switch
    {
      MapStopKind.Restaurant => (Rgb(0xFFFFFF), Rgb(0xF59E0B), "🍴", Rgb(0x111111)),
      MapStopKind.Courier => (Rgb(0xFFFFFF), Rgb(0x10B981), "🛵", Rgb(0x111111)),
      _ => (Rgb(0x4F46E5), Rgb(0xFFFFFF), string.IsNullOrWhiteSpace(s.Label) ? "•" : s.Label!, Rgb(0xFFFFFF)),
    };

    TextBlock text = new()
    {
      Text = label,
      Foreground = fg,
      FontWeight = FontWeights.SemiBold,
      FontSize = label.Length > 2 ? 11 : s.Kind == MapStopKind.Order ? 14 : 15,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      TextAlignment = TextAlignment.Center,
    };
    Border pin = new()
    {
      Width = size,
      Height = size,
      CornerRadius = new CornerRadius(size / 2),
      Background = fill,
      BorderBrush = s.Selected ? Rgb(0x111827) : stroke,
      BorderThickness = new Thickness(s.Selected ? 3 : 2),
      Child = text,
      Cursor = Cursors.Hand,
      Focusable = true,
      ToolTip = s.Label,
      Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.35 },
    };
    // Screen reader reads the label plus status; test automation gets a stable id when StopTestIdPrefix is set.
    var automationName = s.Kind == MapStopKind.Order
      ? string.IsNullOrWhiteSpace(s.Label) ? s.Id : s.Label!
      : s.Label ?? s.Id;
    if (!string.IsNullOrWhiteSpace(s.Status)) automationName += ", " + s.Status;
    AutomationProperties.SetName(pin, automationName);
    if (StopTestIdPrefix is { Length: > 0 }) AutomationProperties.SetAutomationId(pin, StopTestIdPrefix + s.Id);

    // The marker claims the whole click: a stop pick must not also start a map drag or clear the selection.
    var id = s.Id;
    // Handling the press stops the map from capturing the mouse for a drag.
    pin.MouseLeftButtonDown += (_, e) => e.Handled = true;
    pin.MouseLeftButtonUp += (_, e) =>
    {
      e.Handled = true;
      StopClicked?.Invoke(id);
    };
    pin.KeyDown += (_, e) =>
    {
      if (e.Key is not (Key.Enter or Key.Space)) return;
      e.Handled = true;
      StopClicked?.Invoke(id);
    };
    return pin;
  }

  private static (Grid Marker, Polygon Arrow) MeMarker(RotateTransform rotation)
  {
    var arrow = new Polygon
    {
      Points = [new Point(22, 1), new Point(14, 14), new Point(30, 14)],
      Fill = Rgb(0x2563EB),
      Stroke = Rgb(0xFFFFFF),
      StrokeThickness = 1.5,
      RenderTransform = rotation,
      Visibility = Visibility.Collapsed,
    };
    // The arrow turns about the centre of the 44×44 marker, which is where the dot sits.
    rotation.CenterX = 22;
    rotation.CenterY = 22;
    var dot = new Ellipse
    {
      Width = 18,
      Height = 18,
      Fill = Rgb(0x2563EB),
      Stroke = Rgb(0xFFFFFF),
      StrokeThickness = 3,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.35 },
    };
    Canvas pivot = new() { Width = 44, Height = 44 };
    pivot.Children.Add(arrow);
    Grid g = new() { Width = 44, Height = 44 };
    g.Children.Add(pivot);
    g.Children.Add(dot);
    return (g, arrow);
  }

  protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
  {
    base.OnMouseLeftButtonDown(e);
    if (e.Handled) return; // a stop marker already claimed this click
    // Take keyboard focus so the arrow and zoom keys reach the map.
    Focus();
    if (e.ClickCount == 2)
    {
      _userMoved = true;
      ZoomBy(1, e.GetPosition(this));
      e.Handled = true;
      return;
    }
    // Drag is deferred until the pointer travels past a small threshold, so a click that only
    // wobbles a few pixels still counts as a click on the map background.
    _dragFrom = e.GetPosition(this);
    _dragging = true;
    _moved = false;
    CaptureMouse();
    e.Handled = true;
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    base.OnMouseMove(e);
    if (!_dragging) return;
    var p = e.GetPosition(this);
    var dx = p.X - _dragFrom.X;
    var dy = p.Y - _dragFrom.Y;
    // Below 4 px of combined travel the press is still treated as a click.
    if (!_moved && Math.Abs(dx) + Math.Abs(dy) < 4) return;
    _moved = true;
    _userMoved = true;
    // The drag origin moves to the current point, so each PanBy applies only the new delta.
    _dragFrom = p;
    PanBy(dx, dy);
  }

  protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
  {
    base.OnMouseLeftButtonUp(e);
    if (!_dragging) return;
    _dragging = false;
    ReleaseMouseCapture();
    if (!_moved) BackgroundClicked?.Invoke();
  }

  protected override void OnLostMouseCapture(MouseEventArgs e)
  {
    base.OnLostMouseCapture(e);
    // Losing capture ends the drag without raising BackgroundClicked.
    _dragging = false;
  }

  protected override void OnMouseWheel(MouseWheelEventArgs e)
  {
    base.OnMouseWheel(e);
    _wheel += e.Delta;
    // Integer division truncates toward zero, so partial notches in either direction are carried
    // forward. A 240 delta still zooms by one step, because only the sign is used.
    var steps = _wheel / 120; // a notch accumulates to 120; leave any remainder for the next event
    if (steps == 0)
    {
      e.Handled = true;
      return;
    }

    _wheel -= steps * 120;
    _userMoved = true;
    ZoomBy(Math.Sign(steps), e.GetPosition(this));
    e.Handled = true;
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    base.OnKeyDown(e);
    if (e.Handled) return; // children (zoom/fit buttons, stop markers) already claimed this key
    switch (e.Key)
    {
      // A positive dx shifts the content right, which reveals what lies west.
      case Key.Left: PanBy(120, 0); break;
      case Key.Right: PanBy(-120, 0); break;
      case Key.Up: PanBy(0, 120); break;
      case Key.Down: PanBy(0, -120); break;
      case Key.OemPlus:
      case Key.Add: ZoomBy(1); break;
      case Key.OemMinus:
      case Key.Subtract: ZoomBy(-1); break;
      default: return;
    }

    _userMoved = true;
    e.Handled = true;
  }

  /// <summary>Zoom/locate/fit buttons docked at the top-right corner. WPF hit-tests the buttons
  /// before the canvas, so they take their clicks first.</summary>
  private StackPanel Controls()
  {
    StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10) };
    foreach (var b in new[] { _zoomIn, _zoomOut, _toMe, _fitAll })
      stack.Children.Add(b);
    _zoomOut.Margin = new Thickness(0, 0, 0, 12);
    return stack;
  }

  private static Button MapButton(string glyph, Action onClick)
  {
    Button b = new()
    {
      Content = new TextBlock { Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 16 },
      MinWidth = 40,
      MinHeight = 40,
      Width = 40,
      Height = 40,
      Padding = new Thickness(0),
      Margin = new Thickness(0, 0, 0, 4),
      Cursor = Cursors.Arrow,
    };
    b.Click += (_, _) => onClick();
    return b;
  }

  private void ApplyLabels()
  {
    foreach (var (button, label) in new[] { (_zoomIn, _zoomInLabel), (_zoomOut, _zoomOutLabel), (_toMe, _myLocationLabel), (_fitAll, _fitAllLabel) })
    {
      AutomationProperties.SetName(button, label);
      button.ToolTip = label;
    }
  }

  /// <summary>Required ODbL/tile-policy credit, always visible while OSM tiles are the source.</summary>
  private static Border Attribution()
  {
    Hyperlink link = new(new Run("OpenStreetMap")) { NavigateUri = new Uri("https://www.openstreetmap.org/copyright") };
    link.RequestNavigate += (_, e) =>
    {
      try
      {
        // The process handle is disposed right away; the browser keeps running.
        using var process = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      }
      catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
      {
        // No registered handler — nothing useful to do.
      }
      e.Handled = true;
    };
    TextBlock text = new() { FontSize = 11, Foreground = Rgb(0x333333) };
    text.Inlines.Add(new Run("© "));
    text.Inlines.Add(link);
    text.Inlines.Add(new Run(" contributors"));
    var border = new Border
    {
      Child = text,
      Background = Rgb(0xFFFFFF, 0.8),
      Padding = new Thickness(6, 1, 6, 2),
      Cursor = Cursors.Arrow,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Bottom,
    };
    // Eats presses so the map doesn't start a drag behind the link.
    border.MouseLeftButtonDown += (_, e) => e.Handled = true;
    // The credit border is added after the canvas, so it sits above the map.
    return border;
  }

  /// <summary>Frozen solid brush from a 0xAARRGGBB int, at optional extra alpha.</summary>
  private static Brush Argb(uint argb, double alpha = 1)
  {
    // The extra alpha scales the colour's own alpha. For example, 0xFF at 0.12 becomes 31.
    var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round((argb >> 24 & 0xFF) * alpha), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    brush.Freeze();
    return brush;
  }

  /// <summary>Frozen solid brush from opaque 0xRRGGBB.</summary>
  private static Brush Rgb(uint rgb, double alpha = 1) => Argb(0xFF000000u | rgb, alpha);
}
