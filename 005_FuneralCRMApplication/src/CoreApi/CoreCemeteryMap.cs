/*
 * Builds a self-contained HTML map page for a WebView, wraps it in a data URI, and parses the
 * coordinate messages the page posts back. Html checks an optional preselected point and fills the
 * template's placeholders. LocalDocumentUri encodes the result, and IsLocalDocumentUri compares
 * later navigations against that URI. The page script keeps the view center, zoom and marker on
 * its own side. It posts a point only on a short click or on Enter, and ParseMessage turns each
 * posted {lat, lon} object into a CoreCemeteryPoint or throws "invalid_coordinates".
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FuneralCRM.Application.CoreApi;

/// <summary>
/// WebView-only slippy map. The app-owned HTML keeps fixed OpenStreetMap over HTTPS and adds no CDNs,
/// external assets, or third-party SDK. Preselected coordinates are shown immediately; without them the
/// marker stays hidden until the user chooses a point.
/// </summary>
public static class CoreCemeteryMap
{
    /// <summary>
    /// The script projects to world pixels 256·2^zoom wide, so at zoom 12 the world is 1,048,576
    /// pixels and longitude 0 sits at x 524,288. point inverts xy and wraps longitude into [-180,
    /// 180). draw skips tile rows outside 0..2^zoom-1 and wraps tile columns modulo 2^zoom. A
    /// pointer that moves less than 8 pixels between down and up selects a point, and a longer move
    /// pans. Arrow keys pan by 80 pixels, and zoom stays between 2 and 18. Html replaces every
    /// occurrence of each __NAME__ placeholder.
    /// </summary>
    private const string Template = """
<!doctype html><html lang="ru"><head><meta charset="utf-8"><meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src https://tile.openstreetmap.org; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src 'none'; frame-src 'none'; base-uri 'none'; form-action 'none'"><style>
html,body{margin:0;height:100%;font:16px system-ui}#map{height:100%;position:relative;overflow:hidden;background:#e5e7eb;cursor:crosshair;touch-action:none;outline-offset:-3px}img{position:absolute;width:256px;height:256px;pointer-events:none}#pin{position:absolute;left:50%;top:50%;transform:translate(-50%,-100%);color:#b91c1c;font-size:40px;pointer-events:none}#tools{position:absolute;top:8px;left:8px;background:white;padding:6px;border-radius:8px}button{font-size:22px;min-width:44px;min-height:44px}#credit{position:absolute;bottom:0;right:0;background:white;padding:4px;font-size:12px}#hint{position:absolute;bottom:24px;left:8px;background:white;padding:4px;pointer-events:none}
</style></head><body><div id="map" tabindex="0" aria-label="Карта. Нажмите точку; стрелки перемещают карту, Enter выбирает центр"><div id="tiles"></div><div id="pin" hidden>●</div><div id="tools"><button id="plus" aria-label="Увеличить">+</button><button id="minus" aria-label="Уменьшить">−</button></div><div id="hint">Нажмите точку. Перетаскивание — перемещение</div><div id="credit">© OpenStreetMap contributors</div></div><script>
'use strict';let lat=__LAT__,lon=__LON__,zoom=12,chosen=__SELECTED__;const map=document.getElementById('map'),tiles=document.getElementById('tiles'),pin=document.getElementById('pin');let marker=chosen?{lat,lon}:null;
function xy(a,o){const n=256*Math.pow(2,zoom),r=Math.max(-85.05112878,Math.min(85.05112878,a))*Math.PI/180;return{x:(o+180)/360*n,y:(1-Math.log(Math.tan(r)+1/Math.cos(r))/Math.PI)/2*n}}
function point(x,y){const n=256*Math.pow(2,zoom);return{lat:Math.max(-85.05112878,Math.min(85.05112878,180/Math.PI*Math.atan(Math.sinh(Math.PI*(1-2*y/n))))),lon:((x/n*360)%360+360)%360-180}}
function draw(){const c=xy(lat,lon),w=map.clientWidth,h=map.clientHeight,z=Math.pow(2,zoom);tiles.replaceChildren();const x0=Math.floor((c.x-w/2)/256),y0=Math.floor((c.y-h/2)/256);for(let x=x0;x<=Math.floor((c.x+w/2)/256);x++)for(let y=y0;y<=Math.floor((c.y+h/2)/256);y++){if(y<0||y>=z)continue;const img=document.createElement('img');img.alt='';img.src='https://tile.openstreetmap.org/'+zoom+'/'+((x%z+z)%z)+'/'+y+'.png';img.style.left=(x*256-c.x+w/2)+'px';img.style.top=(y*256-c.y+h/2)+'px';tiles.append(img)}pin.hidden=!marker;if(marker){const m=xy(marker.lat,marker.lon);const world=256*Math.pow(2,zoom),dx=((m.x-c.x+world/2)%world+world)%world-world/2;pin.style.left=(dx+w/2)+'px';pin.style.top=(m.y-c.y+h/2)+'px'}}
function select(p){marker=p;window.chrome.webview.postMessage(p);draw()}let drag=null;map.onpointerdown=e=>{if(e.target.closest('button'))return;drag={x:e.clientX,y:e.clientY,c:xy(lat,lon)};map.setPointerCapture(e.pointerId)};map.onpointerup=e=>{if(!drag)return;const dx=e.clientX-drag.x,dy=e.clientY-drag.y;if(Math.hypot(dx,dy)<8){const c=xy(lat,lon),r=map.getBoundingClientRect();select(point(c.x+e.clientX-r.left-map.clientWidth/2,c.y+e.clientY-r.top-map.clientHeight/2))}else{const p=point(drag.c.x-dx,drag.c.y-dy);lat=p.lat;lon=p.lon;draw()}drag=null};map.onpointercancel=()=>drag=null;
map.onkeydown=e=>{if(e.target?.closest?.('button,input,select,textarea,a'))return;const c=xy(lat,lon);if(e.key==='Enter'){select(point(c.x,c.y));e.preventDefault();return}const d={ArrowLeft:[-80,0],ArrowRight:[80,0],ArrowUp:[0,-80],ArrowDown:[0,80]}[e.key];if(d){const p=point(c.x+d[0],c.y+d[1]);lat=p.lat;lon=p.lon;draw();e.preventDefault()}};
document.getElementById('plus').onclick=()=>{zoom=Math.min(18,zoom+1);draw()};document.getElementById('minus').onclick=()=>{zoom=Math.max(2,zoom-1);draw()};new ResizeObserver(draw).observe(map);draw();
</script></body></html>
""";

    /// <summary>
    /// Base64 over the UTF-8 bytes keeps the Cyrillic text and characters such as '#' or '%' from
    /// being read as URI syntax. The returned string is what IsLocalDocumentUri expects as
    /// expectedUri.
    /// </summary>
    public static string LocalDocumentUri(string html)
    {
        return "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
    }

    /// <summary>An immediate navigation must be the app-owned data document or its uncommitted placeholder.</summary>
    public static bool IsLocalDocumentUri(string uri, string expectedUri)
    {
        // The comparison is ordinal, so a data URI that differs from the expected one in any
        // character, including letter case, is rejected.
        return uri == "about:blank" || string.Equals(uri, expectedUri, StringComparison.Ordinal);
    }

    /// <summary>Parse the fully untrusted WebView message into finite, canonical WGS84 coordinates only.</summary>
    public static CoreCemeteryPoint ParseMessage(string json)
    {
        // Input over 256 characters is rejected before parsing. A genuine two-number message is
        // far shorter than that.
        if (json.Length > 256) throw new CoreApiException("invalid_coordinates");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // The root must have exactly two properties, named lat and lon. A duplicated key fails
            // here: {"lat":1,"lat":2} has two entries but no lon. TryGetDouble fails on strings,
            // so {"lat":"1","lon":2} is rejected. The range limits are inclusive, so 90 and -180
            // pass.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2
                || !root.TryGetProperty("lat", out JsonElement la)
                || !root.TryGetProperty("lon", out JsonElement lo)
                || !la.TryGetDouble(out double lat) || !lo.TryGetDouble(out double lon)
                || !double.IsFinite(lat) || !double.IsFinite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
                throw new CoreApiException("invalid_coordinates");
            return new CoreCemeteryPoint(lat, lon);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            throw new CoreApiException("invalid_coordinates");
        }
    }

    /// <summary>Generate the complete CSP-protected document with validated finite JSON coordinates.</summary>
    public static string Html(CoreCemeteryPoint? selected)
    {
        // A non-finite or out-of-range preselected point is rejected before any template text is
        // produced.
        if (selected is { } p && (!double.IsFinite(p.Latitude) || !double.IsFinite(p.Longitude)
            || Math.Abs(p.Latitude) > 90 || Math.Abs(p.Longitude) > 180))
            throw new CoreApiException("invalid_coordinates");
        if (selected is { } q)
            ParseMessage(JsonSerializer.Serialize(new { lat = q.Latitude, lon = q.Longitude }));
        // The "R" format with the invariant culture gives round-trip digits with a dot separator.
        // Under a comma culture 53.9 would otherwise become "53,9", which would change the meaning
        // of the JavaScript declaration. With no selection, the fixed default center is used and
        // the marker stays hidden.
        string lat = (selected?.Latitude ?? 53.9).ToString("R", CultureInfo.InvariantCulture);
        string lon = (selected?.Longitude ?? 27.5667).ToString("R", CultureInfo.InvariantCulture);
        return Template.Replace("__LAT__", lat).Replace("__LON__", lon)
            .Replace("__SELECTED__", selected is null ? "false" : "true");
    }
}
