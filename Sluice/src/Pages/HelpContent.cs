/*
 * Holds the help and About topics as static arrays of HelpSection records (heading, icon glyph and
 * body strings), and turns one section's body into a RichTextBlock. Render walks the body strings
 * in order and makes one paragraph for each. Strings that begin with "• " become indented bullets,
 * and their lead term, the text before the first " - ", is set semibold. HelpPage builds one
 * expander for each entry of Help, using Render for its content and the heading and glyph for its
 * header. Every About section has an empty glyph. Render reads a brush from the running
 * application's resources, so it needs Application.Current to be set and loaded.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Sluice.Pages;

/// <summary>A titled piece of help text with its icon.</summary>
/// <param name="Heading">The section heading.</param>
/// <param name="Glyph">The Segoe MDL2 icon.</param>
/// <param name="Body">The paragraphs of the section.</param>
public sealed record HelpSection(string Heading, string Glyph, params string[] Body);

/// <summary>
/// The in-app help and about text.
/// </summary>
public static class HelpContent
{
    /// <summary>The tagline shown under the logo.</summary>
    public const string Tagline = "Every app's bandwidth - seen, limited, protected.";

    /// <summary>Renders body strings as selectable help text, bolding the first term of each "• term - explanation" bullet.</summary>
    public static RichTextBlock Render(HelpSection section)
    {
        // One RichTextBlock holds every paragraph of the section, so the user can select and copy
        // across all of them, and the text wraps to whatever width its container gives it. The
        // fixed 22-unit line height keeps bullet lines and plain lines evenly spaced, whatever mix
        // of bold, coloured and plain runs a line contains.
        var text = new RichTextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, LineHeight = 22 };
        // Each body string becomes exactly one paragraph, in array order, and strings are never
        // split or merged. A section whose Body is empty gives back an empty control rather than
        // an error. Because every Run takes plain text, characters such as quote marks, percent
        // signs or backslashes in the strings are shown exactly as written.
        foreach (var body in section.Body)
        {
            // Only the exact two-character prefix, the bullet character followed by a space, marks
            // a bullet. The ordinal comparison matches those characters whatever the current
            // culture is. A string that starts with "•" but has no space after it, or that has a
            // leading space before the bullet, falls through to a plain paragraph.
            var bullet = body.StartsWith("• ", StringComparison.Ordinal);
            // Bullets get an 8-unit left margin and a 4-unit gap below, so consecutive items read
            // as one list. Plain paragraphs sit flush left with a 10-unit gap that separates them
            // from the next block. For example, a section of two plain strings followed by three
            // bullets gives bottom gaps of 10, 10, 4, 4 and 4.
            var paragraph = new Paragraph { Margin = new Thickness(bullet ? 8 : 0, 0, 0, bullet ? 4 : 10) };
            if (bullet)
            {
                // The negative first-line indent places the line that starts with the bullet
                // marker 12 units left of the paragraph's other lines, so lines that wrap start
                // further right than the marker.
                paragraph.TextIndent = -12;
                // The marker is rebuilt here rather than kept from the source string. The original
                // "• " is dropped on the next line and replaced by a semibold bullet with two
                // trailing spaces, coloured with the accent text brush. That brush is looked up in
                // Application.Current.Resources on every call, so Render must run while the
                // application and its resources are loaded; HelpPage reads the same key for its
                // header icons.
                paragraph.Inlines.Add(new Run { Text = "•  ", Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"], FontWeight = FontWeights.SemiBold });
                // Slices off the two-character prefix matched above. For example, "• Block - adds
                // rules" becomes "Block - adds rules". A body of just "• " leaves an empty string,
                // which finds no separator below and so goes to the plain-run branch.
                var rest = body[2..];
                // Finds only the first space-hyphen-space separator; any later " - " in the
                // explanation stays ordinary text. A hyphen without a space on both sides, as in
                // "click-through", is never treated as a separator.
                var dash = rest.IndexOf(" - ", StringComparison.Ordinal);
                // The term is bolded only when the separator exists, is not at index 0 (which
                // would give an empty term) and begins before index 40. This stops a separator
                // that appears only deep in a long sentence from turning that whole opening into a
                // bold heading. "Schedule - chosen days" has its dash at 8 and qualifies, while a
                // bullet with no separator gets -1 and its text stays unbolded.
                if (dash > 0 && dash < 40)
                {
                    // The bold run is the term alone, from the start of rest up to but not
                    // including the separator; for "Schedule - chosen days" that is "Schedule".
                    paragraph.Inlines.Add(new Run { Text = rest[..dash], FontWeight = FontWeights.SemiBold });
                    // The remainder keeps the separator at its start, here " - chosen days", so
                    // the two runs together reproduce rest exactly, in the block's default weight
                    // and colour.
                    paragraph.Inlines.Add(new Run { Text = rest[dash..] });
                }
                else
                    paragraph.Inlines.Add(new Run { Text = rest });
            }
            else
                paragraph.Inlines.Add(new Run { Text = body });
            // Paragraphs are appended inside the loop, so the rendered order always matches Body
            // order.
            text.Blocks.Add(paragraph);
        }
        // A new control is built on every call and nothing is cached, so each caller gets its own
        // instance to place in a parent. HelpPage calls this once per help section while it builds
        // its expanders.
        return text;
    }

    /// <summary>The help sections, in order.</summary>
    public static readonly HelpSection[] Help =
    [
        new("Getting started", "\uE7C1",
            "Sluice lives in the notification area next to the clock. Left-click the teal icon to open the flyout; right-click it for the menu (Dashboard, Rules, Alerts, Widget, pause limits, Settings, Licence, Exit).",
            "The flyout lists the ten apps using the most bandwidth right now, with each app's live download (↓) and upload (↑), an activity bar and a limit slider. The chart button at the bottom opens the dashboard; the bell shows unread alerts; the cog has Link speed, Rules, Licence, Start with Windows, Reset and Exit.",
            "Sluice needs administrator rights (Windows asks when it starts) because it reads the network driver's events, sets Windows Firewall and QoS rules, and runs the download limiter."),
        new("Limiting an app", "\uE9D2",
            "Drag an app's slider to the left. The steps run from Blocked through 64 KB/s up to Unlimited; the label shows the cap, and the slider tooltip shows it in detail. The limit applies to downloads and uploads.",
            "• Set your line speed (cog > Link speed…) and every slider is scaled to it: the steps become 2 % … 90 % of your line, each direction to its own speed, and the activity bars show each app's share of the line.",
            "• The All apps slider in the flyout's header caps every app at once (each app gets at most that much). An app's own slider can still hold it tighter, and its row then says \"All apps\" when that cap is the one holding it.",
            "• The \"Limits on\" switch pauses every limit at once without losing the slider positions; the tray icon turns grey while paused.",
            "• A limited app keeps its row even when it drops out of the top ten, and the rows hold their order while you drag a slider or move the mouse over them, then re-sort to the busiest first.",
            "Uploads are limited by Windows' own policy-based QoS; downloads by the WinDivert packet driver that ships with Sluice. When Sluice closes, download limits stop and its QoS policies are removed."),
        new("Rules", "\uE71C",
            "Rules tighten limits automatically (Dashboard > Rules > Add rule). When several apply, the tightest limit wins, and your own sliders still count.",
            "• Schedule - chosen days and hours, e.g. Steam to 256 KB/s on weekdays 08:00-17:00. An end before the start runs past midnight.",
            "• Priority app - while Teams (or any app you pick) is running, every other app (or the ones you choose) is limited, so calls stay smooth.",
            "• Data cap - once the chosen apps (or all of them) have used a set number of GB in a day, week or month, they are slowed or blocked until the period resets.",
            "A flyout row shows when a rule is holding it, e.g. \"Work hours: 256 KB/s\"."),
        new("Groups", "\uE902",
            "Put apps together under a name and give the group one limit its apps share (Dashboard > Groups > New group). For example, Downloaders (Steam, Epic Games, qBittorrent) at 5 MB/s between them.",
            "• The group's slider works like an app's: with your line speed set it's a share of the line, downloads and uploads both.",
            "• Each card shows what the group's apps are using together right now.",
            "• An app can be in several groups, and its own slider still applies. Whichever limit is tightest holds it.",
            "• In the flyout, groups come first: each group's header has its slider and what its apps are using together, with its busy apps listed under it. Prioritised apps come next, then everything else. Right-click a header to edit groups.",
            "A group at Unlimited does nothing. Groups pause with the flyout's Limits switch and use the same packet driver as download limits."),
        new("Priority (prioritise apps)", "\uE734",
            "Make a game, a video call or any other app come first. Right-click it in the flyout and choose Prioritise this app, or use Dashboard > Priority. You can prioritise as many apps as you like.",
            "• While any priority app is running, every other app shares what's left of the line, downloads and uploads both. Light keeps 15 % free, Balanced 30 % and Strong 50 %.",
            "• Priority apps are never held back by it, and the All apps slider leaves them alone. Their own slider still works if you set one.",
            "• Prioritised apps are shaded in your accent colour in the flyout and carry a Priority badge.",
            "• It needs your line speed (as your provider quotes it), so Sluice knows how much of the line to keep free. Enter it on the Priority page or in Settings.",
            "It does nothing while no priority app is running, or while limits are paused. It uses the same packet driver as download limits."),
        new("Firewall", "\uE72E",
            "Dashboard > Firewall, or right-click an app in the flyout.",
            "• Block - adds Windows Firewall rules (in the \"Sluice\" group) so the app has no network at all, even when Sluice isn't running. Unblock removes them.",
            "• Ask to connect - when an app that isn't on the allow-list tries to connect, Sluice holds the connection and asks: Allow, Block or Not now. Switching it on can allow every app Sluice has already seen, so you're not flooded with questions. Windows' own essential services are never held back.",
            "• Lockdown - nothing gets through except apps on the allow-list. Ask and Lockdown stop when you switch them off or Sluice closes, so they can never leave you offline.",
            "• Profiles - save your sliders, blocks, allow-list, connection mode and which rules are on (Home, Work, Travel…) and switch by hand or automatically when Windows connects to a named network."),
        new("Alerts", "\uEA8F",
            "Sluice tells you when something changes. Each kind can be switched off on Dashboard > Alerts, where they're also listed for 90 days; a pop-up appears above the tray (optional).",
            "• New app on the network, or an app whose program file changed (with who signed it).",
            "• Bandwidth spike (one app over your threshold for 10 seconds) and data caps reached.",
            "• DNS servers, proxy settings or the hosts file changed.",
            "• Possible ARP spoofing - your router's hardware address changed, or another device answers as your router.",
            "• Someone signed in with Remote Desktop, or a new device joined your network.",
            "• An app flagged by VirusTotal, a connection to a known malware server, the camera or microphone in use (these two start off), and a possible evil-twin Wi-Fi."),
        new("Usage, connections and activity", "\uE81C",
            "• Usage - totals and a chart for Today, 7 days, 30 days or This month; click an app to chart only that app.",
            "• Connections - which hosts each app talks to, with address, port, bytes and when it was last seen; search and filter by app.",
            "• Activity - everything that changed: limits, rules switching on and off, data caps, firewall, alerts, licence.",
            "Each page exports to CSV (saved to Downloads by default). Usage is kept 400 days, connections 30 days, activity and alerts 90 days."),
        new("Devices", "\uE772",
            "Dashboard > Devices lists everything on your local network with its maker, address and hardware (MAC) address. Sluice scans every 15 minutes (or on Scan now) and alerts you when something new joins. Phones often use a private (randomised) address, which Sluice labels as such."),
        new("Security checks", "\uE72E",
            "• VirusTotal - add your own free API key in Settings. Sluice sends only each program's SHA-256 fingerprint, never the file, and shows the verdict on the Firewall page.",
            "• Known malware servers - abuse.ch's Feodo Tracker botnet list, downloaded daily; if an app connects to one, Sluice offers to block it.",
            "• Incognito - pause all history recording, or right-click a single app to stop recording it. Limits, the firewall and alerts keep working."),
        new("The desktop widget", "\uE737",
            "Dashboard > Widget shows a small always-on-top window with your live download and upload, in eight styles: Round, Square, Graph, Pill, Gauge, Meter, Top apps and Minimal.",
            "• Drag it anywhere; it remembers where you left it.",
            "• Right-click it for Style, Transparency (Solid, Light, Medium, Glass, Ghost), Card, Stay on top, Lock, Open Sluice and Hide.",
            "• Stay on top (ticked by default, on the Widget page) keeps it above every window and puts it back on top when a game comes to the front. Games in exclusive full screen hide every window: choose Borderless or Windowed full screen in the game to see the widget.",
            "• Colours on the Widget page: the card (theme, Transparent or your own colour), the text, and the download number, ring and bars. Transparent drops the card but keeps the numbers solid.",
            "• Locked, it's click-through: clicks go to whatever is underneath, so you can't move or click it by accident. Unlock it from the tray menu or the Widget page."),
        new("Appearance", "\uE790",
            "Dashboard > Appearance sets Sluice's colours. They apply straight away to the flyout, the dashboard and pop-ups.",
            "• Theme - Same as Windows, Light or Dark.",
            "• Accent colour - the colour of sliders, switches, activity bars and limit labels: SelroNix teal, eight other colours, your Windows accent colour, or any colour you pick.",
            "• Header bar - the bar along the top: the accent colour, a gradient, no colour, or your own colour. Its text turns white or black, whichever reads better.",
            "• Flyout - speeds in bytes (MB/s) or bits (Mbps, like your internet plan); 5, 10, 15 or 20 apps; compact rows; sort by busiest, download, upload or name; a see-through, Mica or solid background.",
            "• Hidden apps - right-click an app in the flyout and choose Hide from this list. Its limits still apply. The hidden button at the bottom of the flyout (or Appearance) shows it again.",
            "• Tray icon - the Sluice logo, a plain white or black logo that matches the taskbar, or your live download speed.",
            "• The desktop widget follows your theme and accent colour.",
            "• Back to the SelroNix defaults puts everything back (hidden apps stay hidden)."),
        new("Remote PCs", "\uE7F4",
            "Watch the other PCs running Sluice on your network. On the PC to watch, open Remote PCs > Share this PC and copy its access token; on yours, Add a PC with its address and that token.",
            "Sharing is view-only, answers only addresses on your local network, locks out repeated wrong tokens, and opens Windows Firewall only for your local subnet on Private and Domain networks. It uses plain HTTP inside your network, so don't share on networks you don't trust."),
        new("Licence and free trial", "\uE8D7",
            "Every PC gets a 14-day free trial with everything on. After that Sluice needs a licence (R49 a month billed yearly, or R999 once for life with all updates) - without one it still monitors traffic and keeps its history, but limits, rules, the firewall and remote sharing switch off.",
            "To buy, use Cog > Buy Sluice… or the Buy buttons on the Licence page: they open PayFast's secure checkout on selronix.example, and the licence key arrives by email.",
            "Enter your key on the Licence page and click Activate. Check now asks the licence server straight away; Deactivate frees the licence for another PC. Sluice re-checks automatically and keeps working offline for a while if the server can't be reached."),
        new("Troubleshooting", "\uE90F",
            "• Download limits say WinDivert is missing - make sure WinDivert.dll and WinDivert64.sys are next to Sluice.exe. Some antivirus products flag WinDivert because malware uses it too; Windows Defender reports it as \"Misleading:Win32/Malgent!AMTB\". If you trust it, choose Allow on device in Windows Security > Protection history.",
            "• WinDivert64.sys is \"in use\" after closing Sluice - Windows keeps the stock WinDivert driver loaded. In an administrator PowerShell run: sc.exe stop WinDivert. SelroNix's own SluiceFilter driver, when Sluice ships with it, is unloaded automatically when Sluice closes.",
            "• To remove every rule Sluice made - Firewall > Remove all Sluice firewall rules (or in PowerShell: Remove-NetFirewallRule -Group Sluice). QoS policies are removed whenever Sluice closes and are cleared by a restart anyway.",
            "• Something odd? Sluice writes unexpected errors to error.log in %LOCALAPPDATA%\\Sluice (Settings > Open data folder)."),
        new("Your data", "\uE8F1",
            "Everything Sluice records stays on this PC (%LOCALAPPDATA%\\Sluice). The only things it sends out are: licence checks to SelroNix's licence server, program fingerprints to VirusTotal (only with your key), and downloads of the abuse.ch malware-server list and the IEEE device-maker list. Remote sharing only answers PCs you give the token to.")
    ];

    /// <summary>The About page sections.</summary>
    public static readonly HelpSection[] About =
    [
        new("Overview", "",
            "Sluice shows you, live, which applications are using your internet connection and how much, and lets you decide how much each one may have. It sits in the notification area: one click shows the ten busiest apps with a limit slider each, and a full dashboard keeps the history, the rules, the firewall and the alerts.",
            "It covers what a network monitor like GlassWire does - usage history, connections, alerts, a firewall with ask-to-connect - and adds what those tools don't: real per-app bandwidth limits, in both directions, that scale to your own line speed."),
        new("How It Works", "",
            "Sluice reads the Windows kernel's own network events to attribute every byte sent and received to the program that owns it. Uploads are limited through Windows' built-in policy-based QoS; downloads through the signed WinDivert packet driver, which holds back each app's packets just enough to keep it at its limit. Blocks are ordinary Windows Firewall rules, and Ask-to-connect and Lockdown run through the same packet driver, so they end the moment Sluice closes.",
            "History is kept in a local database on this PC. Alerts come from watching apps, the PC's network settings, the local network and Windows' camera and microphone history. Nothing leaves the PC except the licence check and the optional security look-ups."),
        new("Key Features", "",
            "• The ten busiest apps, live, with a limit slider each (Blocked to Unlimited), scaled to your line speed.",
            "• Per-app download and upload limits; pause or reset them all in one click.",
            "• Rules: schedules, a priority app that throttles everything else while it runs, and daily, weekly or monthly data caps.",
            "• Usage history with charts, every host each app talks to, and an activity log - with CSV export.",
            "• Firewall: block any app, ask before new apps connect, lockdown, and profiles that switch with your network.",
            "• Alerts for new and changed apps, bandwidth spikes, DNS, proxy, hosts-file and ARP changes, Remote Desktop sign-ins, new devices, malware servers, camera and microphone use and evil-twin Wi-Fi.",
            "• A device list for your local network, VirusTotal reputation for every program, and incognito mode.",
            "• A desktop widget in eight styles with adjustable transparency and click-through lock.",
            "• Watch other PCs running Sluice, view-only, from one dashboard."),
        new("Licensing", "",
            "Sluice is licensed per PC, everything included - R49 a month billed yearly (R588), or R999 once for a lifetime licence with all updates - after a 14-day free trial with every feature on. The licence is validated online against SelroNix's licensing server, with an offline grace period if the server is briefly unreachable. Use the Licence page to activate, check or deactivate this PC's licence.",
            "Without a licence (after the trial, or before Sluice is registered) Sluice is locked: it stops monitoring and recording, the widget hides, and limits, rules, the firewall and remote sharing switch off until a licence is activated. Your settings and history are kept for when it is."),
        new("Third-party components", "",
            "• WinDivert 2.2 by basil00 - packet capture and injection driver, LGPL-3.0 or GPL-2.0 (licence file next to Sluice.exe). SluiceFilter is SelroNix's renamed build of it, under the same licence.",
            "• Microsoft TraceEvent, Microsoft.Data.Sqlite and the Windows App SDK - MIT licence.",
            "• abuse.ch Feodo Tracker (botnet IP list, CC0) and the IEEE OUI registry (device makers) are downloaded at run time when used."),
        new("Support", "",
            "For licensing or support inquiries, contact your SelroNix account representative, or visit selronix.example.")
    ];
}
