/*
 * Turns free text into lowercase hyphenated slugs, and points image links that contain the client
 * container marker at the asset host with resizing query parameters. Links without the marker are
 * returned unchanged. Both methods throw on null or empty input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;

namespace DorbeVel.Client.Services;
public static class UrlHelper
{
    // if containing these then it is assumed to be an asset that can be rewritten
    private const string ClientContainerPart = "client-DorbeVel";
    private const string AssetsUrl = "https://img.shop-assets.example/";

    public static string CreateSafeLink(in string input)
    {
        if ( string.IsNullOrEmpty(input) )
        {
            throw new ArgumentNullException(nameof(input));
        }
        // Keeps only runs of ASCII letters and digits and joins them with hyphens, e.g. "Hello,
        // World 2!" gives "hello-world-2"; input with no such characters gives an empty string.
        return string.Join("-", Regex.Matches(input, "[A-Za-z0-9]+").Select(m => m.Value)).ToLowerInvariant();
    }

    public static string RewriteImageLink(in string input, string format = "png", int? width = null, int? height = null, short quality = 95, bool min = false)
    {
        if ( string.IsNullOrEmpty(input) )
        {
            throw new ArgumentNullException(nameof(input));
        }
        // The match ignores case, and everything before the marker, such as an existing host, is
        // dropped when the new URL is built.
        int index = input.IndexOf(ClientContainerPart, StringComparison.OrdinalIgnoreCase);
        if ( index >= 0 )
        {
            string qs = "";
            if ( !string.IsNullOrEmpty(format) )
            {
                qs = "?format=" + format;
            }
            if ( height.HasValue )
            {
                // The first parameter added gets "?" and later ones get "&", in the order format,
                // height, width, mode, quality; e.g. format "png", height 100 and quality 95 give
                // "?format=png&height=100&quality=95".
                qs += (qs.Length > 0 ? "&" : "?") + "height=" + height.Value.ToString(CultureInfo.InvariantCulture);
            }
            if ( width.HasValue )
            {
                qs += (qs.Length > 0 ? "&" : "?") + "width=" + width.Value.ToString(CultureInfo.InvariantCulture);
            }
            if ( min )
            {
                qs += (qs.Length > 0 ? "&" : "?") + "mode=min";
            }
            // Quality is sent only from 1 to 99, so 0, 100 or any value outside that range leaves
            // it out.
            if ( quality > 0 && quality < 100)
            {
                qs += (qs.Length > 0 ? "&" : "?") + "quality=" + quality.ToString(CultureInfo.InvariantCulture);
            }
            return AssetsUrl + input.Substring(index, input.Length - index) + qs;
        }
        return input;
    }
}
