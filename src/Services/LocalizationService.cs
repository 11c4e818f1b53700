/*
 * Translates the user-interface text of WPF windows between English and Serbian, using one
 * hand-written English-to-Serbian table and a reverse table derived from it. SetLanguage sets the
 * current language. T looks a string up in whichever table points toward that language. Apply
 * walks a window's visual tree and runs T over titles, static text, plain-string content, headers
 * and data-grid column headers. Because T maps text into the current language from either side,
 * calling ApplyAllOpenWindows after SetLanguage converts text that is already shown in the other
 * language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TVChannelStudio.App.Services;

/// <summary>
/// All members are static, so the language setting is process-wide and every window and every call
/// to T sees the same value; the methods that touch WPF elements must run on the UI thread that
/// owns those elements.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// These exact spellings are what CurrentLanguage holds and what SetLanguage compares against;
    /// they are also keys in the table below, so the words themselves get translated wherever they
    /// are displayed.
    /// </summary>
    public const string English = "English";
    public const string Serbian = "Serbian";

    /// <summary>
    /// Starts as English, so T uses the Serbian-to-English table until SetLanguage selects Serbian.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = English;

    /// <summary>
    /// The comparison ignores case, although SetLanguage only ever stores one of the two constants.
    /// </summary>
    public static bool IsSerbian => string.Equals(CurrentLanguage, Serbian, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than Serbian in some casing falls back to English, including null or an
    /// unknown name: "serbian" stores Serbian and "German" stores English. Changing the language
    /// does not update windows; that happens only through Apply or ApplyAllOpenWindows.
    /// </summary>
    public static void SetLanguage(string language)
    {
        CurrentLanguage = string.Equals(language, Serbian, StringComparison.OrdinalIgnoreCase)
            ? Serbian
            : English;
    }

    /// <summary>
    /// Returns text in the current language whichever of the two languages it is written in.
    /// Unknown strings come back unchanged. Matching is exact and case-sensitive, so "Channels"
    /// becomes "Kanali" while "channels" or "Channels " with a trailing space stays as is.
    /// </summary>
    public static string T(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string and an empty string is returned unchanged, so callers
            // never get null back.
            return text ?? string.Empty;
        }

        if (IsSerbian)
        {
            // Text already in Serbian is normally not an English key, so translating it again
            // leaves it alone: "Kanali" stays "Kanali".
            return EnToSr.TryGetValue(text, out var translated) ? translated : text;
        }

        // In English mode Serbian text is mapped back, for example "Kanali" to "Channels". Where
        // several English keys share one Serbian value, only one of them can come back, so
        // "Pokreni kanal" yields a single one of "Start Channel" and "Start channel".
        return SrToEn.TryGetValue(text, out var english) ? english : text;
    }

    /// <summary>
    /// Call after SetLanguage to re-translate every window the current Application has open, so
    /// that text shown in the previous language switches over.
    /// </summary>
    public static void ApplyAllOpenWindows()
    {
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
        }
    }

    public static void Apply(Window window)
    {
        // The title is translated at once, even before the window has loaded.
        window.Title = T(window.Title);
        // Before Loaded, a window's template and child elements may not be built yet, so the
        // visual-tree walk waits for Loaded unless it has already happened.
        if (window.IsLoaded)
        {
            TranslateElement(window);
            return;
        }

        // Declared as null first so the lambda can refer to its own delegate and unsubscribe
        // itself; the walk therefore runs on the first Loaded only.
        RoutedEventHandler? onLoaded = null;
        onLoaded = (_, _) =>
        {
            window.Loaded -= onLoaded;
            TranslateElement(window);
        };
        window.Loaded += onLoaded;
    }

    /// <summary>
    /// Recursive depth-first walk: translates the element itself when it matches one of the handled
    /// types, then visits every visual child. Only the first matching branch of the else-if chain
    /// runs for an element. Content or Header is changed only when it is a plain string, so element
    /// content is left for the recursion to reach.
    /// </summary>
    private static void TranslateElement(DependencyObject parent)
    {
        // Data-bound TextBlocks are skipped because assigning Text would set a local value over
        // the binding and stop it from updating; empty text is skipped because there is nothing to
        // look up.
        if (parent is TextBlock text && !string.IsNullOrEmpty(text.Text) && !BindingOperations.IsDataBound(text, TextBlock.TextProperty))
        {
            // The displayed string is replaced and the original is not kept, so a later call
            // translates from whatever is currently shown.
            text.Text = T(text.Text);
        }
        else if (parent is Button button && button.Content is string buttonText)
        {
            button.Content = T(buttonText);
        }
        else if (parent is CheckBox check && check.Content is string checkText)
        {
            check.Content = T(checkText);
        }
        else if (parent is RadioButton radio && radio.Content is string radioText)
        {
            radio.Content = T(radioText);
        }
        else if (parent is Label label && label.Content is string labelText)
        {
            label.Content = T(labelText);
        }
        else if (parent is GroupBox group && group.Header is string groupText)
        {
            group.Header = T(groupText);
        }
        else if (parent is TabItem tab && tab.Header is string tabText)
        {
            tab.Header = T(tabText);
        }
        else if (parent is DataGrid grid)
        {
            foreach (var column in grid.Columns)
            {
                if (column.Header is string header)
                {
                    column.Header = T(header);
                }
            }
        }

        // Children are visited after the element's own text has been replaced; only the visual
        // tree is walked.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // Direct ComboBoxItem children of a ComboBox are not visited, so their text is left as
            // it is.
            if (parent is ComboBox && child is ComboBoxItem)
            {
                continue;
            }
            TranslateElement(child);
        }
    }

    /// <summary>
    /// Maps English text to Serbian using ordinal, case-sensitive keys, so each spelling or casing
    /// used in the UI needs its own entry, as with "Channels" and "CHANNELS". Entries use indexer
    /// syntax, so a repeated English key would silently replace the earlier value rather than
    /// throw. Some values equal their keys, which keeps those strings unchanged in both directions.
    /// </summary>
    private static readonly Dictionary<string, string> EnToSr = new(StringComparer.Ordinal)
    {
        ["TV Channel Studio"] = "TV Channel Studio",
        ["Broadcast Playout Control"] = "Kontrola TV emitovanja",
        ["Channels"] = "Kanali",
        ["CHANNELS"] = "KANALI",
        ["Select one channel"] = "Izaberi kanal",
        ["New Channel"] = "Novi kanal",
        ["Create a new channel"] = "Kreiraj novi kanal",
        ["Channel name"] = "Naziv kanala",
        ["Video bitrate"] = "Video bitrate",
        ["Resolution"] = "Rezolucija",
        ["Frame rate"] = "Broj frejmova",
        ["Video codec"] = "Video kodek",
        ["Create Channel"] = "Kreiraj kanal",
        ["Cancel"] = "Otkaži",
        ["Settings"] = "Podešavanja",
        ["Application settings"] = "Podešavanja aplikacije",
        ["Configure FFmpeg, automation and GPU safety limits."] = "Podesi FFmpeg, automatizaciju i GPU sigurnosne granice.",
        ["FFmpeg executable"] = "FFmpeg izvršni fajl",
        ["FFprobe executable"] = "FFprobe izvršni fajl",
        ["Browse"] = "Izaberi",
        ["Automatically start configured channels when the application opens"] = "Automatski pokreni podešene kanale pri pokretanju aplikacije",
        ["Start TV Channel Studio with Windows"] = "Pokreni TV Channel Studio zajedno sa Windows-om",
        ["GPU warning %"] = "GPU upozorenje %",
        ["GPU critical %"] = "GPU kritično %",
        ["Test FFmpeg / NVENC"] = "Testiraj FFmpeg / NVENC",
        ["Save Settings"] = "Sačuvaj podešavanja",
        ["Language"] = "Jezik",
        ["English"] = "English",
        ["Serbian"] = "Srpski",
        ["Start Channel"] = "Pokreni kanal",
        ["Start channel"] = "Pokreni kanal",
        ["Choose how you want to start this channel."] = "Izaberi kako želiš da pokreneš ovaj kanal.",
        ["Start Channel Only"] = "Pokreni samo kanal",
        ["Run the stream in the background without opening a player."] = "Pokreni stream u pozadini bez otvaranja playera.",
        ["Start Channel + Preview"] = "Pokreni kanal + pregled",
        ["Run the stream and open a non-blocking local preview window."] = "Pokreni stream i otvori lokalni preview prozor.",
        ["Channel configuration"] = "Podešavanje kanala",
        ["CHANNEL SETTINGS"] = "PODEŠAVANJA KANALA",
        ["Configure video, output and automation"] = "Podesi video, izlaz i automatizaciju",
        ["General information"] = "Osnovne informacije",
        ["Transcoding"] = "Transkodiranje",
        ["Logo and filters"] = "Logo i filteri",
        ["Network output"] = "Mrežni izlaz",
        ["Ticker / fly text"] = "Ticker / pokretni tekst",
        ["Schedule"] = "Raspored",
        ["General channel information"] = "Osnovne informacije o kanalu",
        ["Output stream URL"] = "URL izlaznog streama",
        ["Output URL"] = "Izlazni URL",
        ["Loop playlist continuously"] = "Neprekidno ponavljaj playlistu",
        ["Loop playlist"] = "Ponavljaj playlistu",
        ["Automatically restart channel if FFmpeg exits"] = "Automatski restartuj kanal ako se FFmpeg ugasi",
        ["Configure the basic encoder and output settings."] = "Podesi osnovni encoder i izlazne postavke.",
        ["Transcoding profile"] = "Profil transkodiranja",
        ["Profile name"] = "Naziv profila",
        ["Save profile"] = "Sačuvaj profil",
        ["Encoding device"] = "Uređaj za enkodiranje",
        ["Automatic NVIDIA GPU selection"] = "Automatski izbor NVIDIA GPU-a",
        ["GPU selection"] = "Izbor GPU-a",
        ["GPU index"] = "GPU indeks",
        ["Bitrate (kbps)"] = "Bitrate (kbps)",
        ["GOP / keyframe interval"] = "GOP / keyframe interval",
        ["Pixel format"] = "Format piksela",
        ["Extra video encoder parameters"] = "Dodatni parametri video encodera",
        ["Logo / ticker presets"] = "Logo / ticker profili",
        ["Save or apply complete overlay looks without changing playout settings."] = "Sačuvaj ili primeni kompletan izgled bez menjanja playout podešavanja.",
        ["Preset"] = "Profil",
        ["Apply preset"] = "Primeni profil",
        ["Save current"] = "Sačuvaj trenutni",
        ["Delete"] = "Obriši",
        ["Channel logo and visual filters"] = "Logo kanala i vizuelni filteri",
        ["Enable channel logo"] = "Uključi logo kanala",
        ["Browse logo"] = "Izaberi logo",
        ["Logo position"] = "Pozicija loga",
        ["Logo size"] = "Veličina loga",
        ["Tip: transparent PNG logos are clearest over video."] = "Savet: transparentni PNG logo je najčitljiviji preko videa.",
        ["Enable scrolling ticker"] = "Uključi pokretni ticker",
        ["Ticker text"] = "Ticker tekst",
        ["Ticker speed"] = "Brzina tickera",
        ["Ticker text color"] = "Boja ticker teksta",
        ["Ticker text size"] = "Veličina ticker teksta",
        ["Ticker font"] = "Font tickera",
        ["The ticker uses a glass-style lower strip for better readability over bright video."] = "Ticker koristi staklastu donju traku radi bolje čitljivosti preko svetlog videa.",
        ["Per-channel audio control"] = "Audio kontrola po kanalu",
        ["Defaults are neutral, so existing audio stays unchanged until you enable a control."] = "Podrazumevane vrednosti su neutralne, pa postojeći audio ostaje nepromenjen dok ne uključiš neku kontrolu.",
        ["Gain / volume"] = "Gain / jačina zvuka",
        ["Mute channel audio"] = "Isključi zvuk kanala",
        ["Normalize loudness to broadcast-friendly -16 LUFS"] = "Normalizuj glasnoću na -16 LUFS",
        ["Channel mode"] = "Audio režim",
        ["VU meters are shown live in the Confidence Monitor on the main screen."] = "VU metri se prikazuju uživo u Confidence Monitoru na glavnom ekranu.",
        ["Emergency fallback"] = "Rezervni video",
        ["Enable emergency fallback video"] = "Uključi rezervni video",
        ["This feature is disabled by default. When enabled, the fallback clip can be used when no normal playlist file is available."] = "Ova funkcija je podrazumevano isključena. Kada je uključena, rezervni klip može da se koristi kada nema dostupnog normalnog fajla iz playliste.",
        ["Recommended: short H.264/AAC standby or technical-difficulties clip. Existing channels are unaffected while this option is off."] = "Preporuka: kratak H.264/AAC standby ili tehnički klip. Postojeći kanali nisu pogođeni dok je opcija isključena.",
        ["Save channel"] = "Sačuvaj kanal",
        ["PLAYOUT SCHEDULE"] = "RASPORED EMITOVANJA",
        ["Insert next"] = "Ubaci sledeće",
        ["Duplicate"] = "Dupliraj",
        ["Validate"] = "Proveri",
        ["Preview selected"] = "Pregled izabranog",
        ["Remove"] = "Ukloni",
        ["Clear"] = "Očisti",
        ["TITLE"] = "NAZIV",
        ["STATE"] = "STATUS",
        ["CHECK"] = "PROVERA",
        ["MEDIA"] = "MEDIJ",
        ["DURATION"] = "TRAJANJE",
        ["START DATE / TIME"] = "POČETAK DATUM / VREME",
        ["FINISH DATE / TIME"] = "KRAJ DATUM / VREME",
        ["FILE PATH"] = "PUTANJA FAJLA",
        ["Start:"] = "Početak:",
        ["Now"] = "Sada",
        ["No videos in this channel"] = "Nema videa u ovom kanalu",
        ["Add video files to create the playout schedule."] = "Dodaj video fajlove da napraviš raspored emitovanja.",
        ["LIVE CHANNEL LOG"] = "LOG KANALA UŽIVO",
        ["Refresh"] = "Osveži",
        ["SYSTEM MONITOR"] = "SISTEM MONITOR",
        ["CPU LOAD"] = "CPU OPTEREĆENJE",
        ["MEMORY"] = "MEMORIJA",
        ["GPU LOAD"] = "GPU OPTEREĆENJE",
        ["Open detailed monitor"] = "Otvori detaljni monitor",
        ["CHANNEL HEALTH"] = "STANJE KANALA",
        ["PLAYOUT"] = "EMITOVANJE",
        ["VIDEO"] = "VIDEO",
        ["AUDIO"] = "AUDIO",
        ["OUTPUT"] = "IZLAZ",
        ["ENCODER"] = "ENKODER",
        ["UPTIME"] = "VREME RADA",
        ["CONFIDENCE MONITOR"] = "MONITOR SIGNALA",
        ["Enable live analyzer"] = "Uključi live analyzer",
        ["RESOLUTION"] = "REZOLUCIJA",
        ["BITRATE"] = "BITRATE",
        ["AUDIO LEVEL"] = "NIVO ZVUKA",
        ["Waiting for stream"] = "Čekanje streama",
        ["STATUS"] = "STATUS",
        ["SELECTED CHANNEL"] = "IZABRANI KANAL",
        ["OUTPUT URL"] = "IZLAZNI URL",
        ["CODEC"] = "KODEK",
        ["Copy stream URL"] = "Kopiraj stream URL",
        ["Edit logo, ticker and schedule"] = "Uredi logo, ticker i raspored",
        ["Export backup"] = "Izvezi backup",
        ["Import backup"] = "Uvezi backup",
        ["Application and FFmpeg logs"] = "Logovi aplikacije i FFmpeg-a",
        ["Latest log messages"] = "Najnovije log poruke",
        ["Logs"] = "Logovi",
        ["Back to Control Center"] = "Nazad na kontrolni centar",
        ["GPU Monitor"] = "GPU Monitor",
        ["NVIDIA GPU monitor"] = "NVIDIA GPU monitor",
        ["Live GPU, NVENC, VRAM and temperature information."] = "Informacije uživo o GPU, NVENC, VRAM i temperaturi.",
        ["Channel Preview"] = "Pregled kanala",
        ["LOCAL PREVIEW"] = "LOKALNI PREGLED",
        ["Loading preview..."] = "Učitavanje pregleda...",
        ["No video loaded"] = "Video nije učitan",
        ["Previous"] = "Prethodni",
        ["Next"] = "Sledeći",
        ["Pause"] = "Pauza",
        ["Play"] = "Pusti",
        ["Fullscreen"] = "Ceo ekran",
        ["Ready"] = "Spremno",
        ["Select a channel first."] = "Prvo izaberi kanal.",
        ["Select or start a channel."] = "Izaberi ili pokreni kanal.",
        ["STOPPED"] = "ZAUSTAVLJEN",
        ["WAITING"] = "ČEKANJE",
        ["INACTIVE"] = "NEAKTIVAN",
        ["CHECKING"] = "PROVERA",
        ["ERROR"] = "GREŠKA",
        ["WARNING"] = "UPOZORENJE",
        ["ON AIR"] = "U PROGRAMU",
        ["NEXT"] = "SLEDEĆE",
        ["TODAY"] = "DANAS",
        ["WARNINGS"] = "UPOZORENJA",
        ["This channel is already running."] = "Ovaj kanal je već pokrenut.",
        ["Unable to start channel"] = "Nije moguće pokrenuti kanal",
        ["Unable to restart channel"] = "Nije moguće restartovati kanal",
        ["Unable to open logs"] = "Nije moguće otvoriti logove",
        ["Stream URL copied to clipboard."] = "Stream URL je kopiran.",
        ["Configuration backup"] = "Backup konfiguracije",
        ["Configuration backup created successfully."] = "Backup konfiguracije je uspešno napravljen.",
        ["Import configuration"] = "Uvoz konfiguracije",
        ["Unable to export configuration"] = "Nije moguće izvesti konfiguraciju",
        ["Unable to import configuration"] = "Nije moguće uvesti konfiguraciju",
        ["Confirm"] = "Potvrda",
        ["Clear the complete playlist?"] = "Obrisati celu playlistu?",
        ["Invalid start time"] = "Neispravno početno vreme",
        ["Enter start time as HH:mm:ss, for example 13:05:00."] = "Unesi početno vreme kao HH:mm:ss, na primer 13:05:00.",
        ["Confidence monitor"] = "Monitor signala",
        ["WARNING: audio activity disappeared"] = "UPOZORENJE: audio signal je nestao",
        ["NVENC unavailable - running safely on CPU."] = "NVENC nije dostupan - kanal bezbedno radi na CPU-u.",
        ["Source file has no audio - silent fallback is active."] = "Izvorni fajl nema zvuk - aktivan je tihi fallback.",
        ["Enter a channel name."] = "Unesi naziv kanala.",
        ["Enter a valid video bitrate."] = "Unesi ispravan video bitrate.",
        ["Preview error"] = "Greška pregleda",
        ["Playlist finished"] = "Playlista je završena",
        ["Testing..."] = "Testiranje...",
        ["NO CHANNEL"] = "NEMA KANALA",
        ["ACTIVE"] = "AKTIVAN",
        ["STARTING"] = "POKRETANJE",
        ["SOURCE AUDIO"] = "IZVORNI AUDIO",
        ["SILENT FALLBACK"] = "TIHI FALLBACK",
        ["Live analyzer disabled"] = "Live analyzer je isključen",
        ["WARNING: video appears frozen"] = "UPOZORENJE: slika je zamrznuta",
        ["WARNING: video activity stopped"] = "UPOZORENJE: video signal je stao",
        ["Select or create a channel."] = "Izaberi ili kreiraj kanal.",
        ["READY"] = "SPREMNO",
        ["OK"] = "OK",
        ["UDP output active."] = "UDP izlaz je aktivan.",
        ["Output active."] = "Izlaz je aktivan.",
        ["Channel is stopped and ready."] = "Kanal je zaustavljen i spreman.",
        ["VIDEO OK"] = "VIDEO OK",
        ["AUDIO OK"] = "AUDIO OK",
        ["FREEZE"] = "ZAMRZNUTO",
        ["NO VIDEO"] = "NEMA VIDEA",
        ["NO AUDIO"] = "NEMA ZVUKA",
        ["SILENCE"] = "TIŠINA",
        ["LAST FRAME"] = "POSLEDNJI FREJM",
        ["LAST AUDIO"] = "POSLEDNJI AUDIO",
        ["Audio is silent for more than 6 seconds."] = "Zvuk je tih duže od 6 sekundi.",
        ["Video and audio are healthy."] = "Video i audio signal su ispravni.",
        ["Analyzing live signal..."] = "Analiza live signala..."
    };

    /// <summary>
    /// Built by inverting EnToSr. Grouping by Serbian value first keeps ToDictionary from throwing
    /// on shared values such as "PROVERA", which both "CHECK" and "CHECKING" map to; the first
    /// English key the grouping yields becomes the result. This field must stay declared after
    /// EnToSr, because static field initializers run in textual order and EnToSr would otherwise
    /// still be null here.
    /// </summary>
    private static readonly Dictionary<string, string> SrToEn = EnToSr
        .GroupBy(x => x.Value, StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);
}
