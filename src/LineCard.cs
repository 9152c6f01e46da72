/*
 * Supplies the line card text for the selected office and shows which card is in use. The selected
 * office is kept in one file under U.AppData and checked against Offices on every read and write,
 * so an unknown value becomes the first office. Load writes an office's card and a matching .info
 * note into the linecards folder. Text, CardLength, Label and Short look for those files first and
 * fall back to the card BuiltIn picks for that office. Stamp puts a badge built from Short into an
 * HTML answer page.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;

namespace CyreVan.AISearch
{
    // The line card is just a block of text quoted to the helper before every answer. The card
    // is kept separately for each local office: Tampa and Orlando share a built-in card, as do
    // Miami and West Palm Beach. Any office can load its own card from a PDF or text file,
    // which then replaces the one it had.
    internal static class LineCard
    {
        // Built-in cards.
        private const string TampaOrlando =
"CYREVAN TAMPA/ORLANDO LINE CARD (2026). MANUFACTURER - PRODUCT(S) OR SYSTEM(S):" +
"\nABB - VARIABLE FREQUENCY DRIVES FOR HVAC" +
"\r\nACCUREX - KITCHEN VENTILATION SYSTEMS, HOODS, FANS, CONTROLS & FIRE SUPPRESSION" +
"\r\nACCUTROL - AIRFLOW MEASURING STATIONS WITH VORTEX SHEDDING TECHNOLOGY" +
"\r\nAIR CLEANING TECHNOLOGIES - LEADER IN AIR HANDLING UNIT RESTORATION & CUSTOM-BUILT AIR HANDLING UNITS" +
"\r\nAIR MONITOR - AIR FLOW MONITORING" +
"\r\nAIRMAID - OZONE CLEANING TECHNOLOGY TO REDUCE GREASE AND ODORS IN VENTILATION DUCTS" +
"\r\nAIRWARE - BACKDRAFT DAMPERS" +
"\r\nAJ MFG - CRITICAL ENVIRONMENT AND STAINLESS STEEL AIR DEVICES" +
"\r\nALDES - CONSTANT AIRFLOW REGULATORS. HEAT AND ENERGY RECOVERY SYSTEMS" +
"\r\nBALDOR - HIGH-PERFORMANCE MOTORS DESIGNED TO IMPROVE RELIABILITY, AND ENHANCE EFFICIENCY" +
"\r\nBERNER - COMMERCIAL AND INDUSTRIAL AIR CURTAINS" +
"\r\nBRASCH - HEATERS" +
"\r\nCONDAIR - ELECTRONIC ELECTRODE STEAM HUMIDIFIERS" +
"\r\nCRITICAL ROOM CONTROL - EXHAUST AIR VALVES, CONTROLS AND MONITORS" +
"\r\nCROWN - SPIRAL DUCT SYSTEMS" +
"\r\nCURBS PLUS INC. - CUSTOM ROOF CURBS FOR TRADITIONAL AND META ROOFS" +
"\r\nDEHUMIDIFIER CORP OF AMERICA - MAKE UP AIR, AND DEHUMIDIFICATION" +
"\r\nFABRIC AIR - FABRIC AIR DISPERSION PRODUCTS" +
"\r\nFILTRATION GROUP - FILTRATION SOLUTIONS TO IMPROVE IAQ" +
"\r\nGPS - NEEDLEPOINT BI-POLAR IONIZATION FOR AIR PURIFICATION" +
"\r\nGREENHECK - FANS AND VENTILATORS, CENTRIFUGAL AND VANE AXIAL FANS, LABORATORY EXHAUST SYSTEMS, ENERGY RECOVERY VENTILATORS, 100% MAKE UP AIR UNITS, GRAVITY VENTILATORS, FIRE DAMPERS, SMOKE DAMPERS, COMBINATION FIRE SMOKE DAMPERS, CONTROL DAMPERS, CEILING RADIATION DAMPERS, PENTHOUSES, MIAMI-DADE COUNTY, APPROVED LOUVERS" +
"\r\nINNOVATIVE AIR TECHNOLOGIES - DESICCANT DEHUMIDIFIERS" +
"\r\nJEREMIAS - EXHAUST SYSTEMS" +
"\r\nKELAIR - CUSTOM INDUSTRIAL DAMPER SOLUTIONS" +
"\r\nKRUEGER - AIR CONTROL AND AIR DISTRIBUTION SOLUTIONS" +
"\r\nLANGDON - REMOVABLE DUCT SECTIONS" +
"\r\nLFSYSTEMS - COMMERCIAL DRYER EXHAUST SYSTEMS" +
"\r\nMETALAIRE - GRILLES, REGISTERS, DIFFUSERS AND AIR TERMINAL UNITS" +
"\r\nMONOXIVENT - CARBON MONOXIDE FUME EXHAUST REMOVAL SYSTEMS" +
"\r\nMSA - GAS DETECTION AND SAFETY EQUIPMENT." +
"\r\nPLASTEC - POLYMER BASED EXHAUST FANS." +
"\r\nPRECISION AIR PRODUCTS - SPECIALIST IN CEILING VENTILATION SYSTEMS FOR HOSPITAL O/R’S" +
"\r\nPRECISION COILS - HVAC COILS AND TUBE BUNDLES" +
"\r\nQUEST DEHUMIDIFIERS - DEHUMIDIFICATION EQUIPMENT" +
"\r\nREDD-I - ELECTRIC UNIT HEATERS & ELECTRIC DUCT HEATERS" +
"\r\nRGF - UV AND PHI-CELL FOR AIR, WATER AND FOOD PURIFICATION" +
"\r\nRPH - PIPE PORTAL SOLUTIONS FOR HIGH WINDS AND HARSH WEATHER APPLICATIONS" +
"\r\nSEMCO - SPIRAL DUCT SYSTEMS" +
"\r\nSOLAIRA - ELECTRIC RADIANT INFRARED HEATERS" +
"\r\nSPECIFIED CONTROLS - CARBON MONOXIDE FUME EXHAUST REMOVAL SYSTEMS" +
"\r\nSUPERIOR RADIANT PRODUCTS - GAS-FIRED INFRARED HEATERS" +
"\r\nSYSTEMAIR - ENERGY EFFICIENT CENTRIFUGAL AND AXIAL HIGH INDUCTION JET FANS TO VENTILATE ENCLOSED AND UNDERGROUND PARKING APPLICATIONS" +
"\r\nTEK-AIR - AIR FLOW MEASURING DEVICES AND EQUIPMENT" +
"\r\nVIBRO ACOUSTICS - NOISE CONTROL, VIBRATION ISOLATION, RESTRAINT SYSTEM" +
"\r\nWARREN TECHNOLOGY - AIR FLOW MEASURING DEVICES AND EQUIPMENT";
        /// <summary>
        /// As in the card above, the heading is joined with a bare \n and every later line with
        /// \r\n. Built-in text skips the cleanup Load applies, so CardLength counts the \r
        /// characters.
        /// </summary>
        private const string SouthFlorida =
"CYREVAN SOUTH FLORIDA (MIAMI, WEST PALM BEACH) LINE CARD (September 3, 2026). MANUFACTURER - PRODUCT(S) OR SYSTEM(S):" +
"\nABB - VARIABLE FREQUENCY DRIVES FOR HVAC" +
"\r\nACCUTROL - AIRFLOW MEASURING STATIONS WITH VORTEX SHEDDING TECHNOLOGY" +
"\r\nAIR CLEANING TECHNOLOGIES - LEADER IN AIR HANDLING UNIT RESTORATION & CUSTOM-BUILT AIR HANDLING UNITS" +
"\r\nAIR MONITOR - AIR FLOW MONITORING" +
"\r\nAIRMAID - OZONE CLEANING TECHNOLOGY TO REDUCE GREASE AND ODORS IN VENTILATION DUCTS" +
"\r\nAIRWARE - BACKDRAFT DAMPERS" +
"\r\nALDES - CONSTANT AIRFLOW REGULATORS. HEAT AND ENERGY RECOVERY SYSTEMS" +
"\r\nANTEC CONTROLS - CONTROL SYSTEMS FOR LABORATORY, HEALTHCARE AND CRITICAL CONTROL ENVIRONMENTS" +
"\r\nAQC INDUSTRIES - BLUE DUCT ENGINEERED DUCT SYSTEM" +
"\r\nBALDOR - HIGH-PERFORMANCE MOTORS DESIGNED TO IMPROVE RELIABILITY, AND ENHANCE EFFICIENCY." +
"\r\nBRASCH - HEATERS" +
"\r\nCAR-MON - CUSTOM AIR POLLUTION CONTROL SYSTEMS INCLUDING CARBON MONOXIDE REMOVAL." +
"\r\nCONDAIR - ELECTRONIC ELECTRODE STEAM HUMIDIFIERS" +
"\r\nCROWN - SPIRAL DUCT SYSTEMS" +
"\r\nDELTA PRODUCTS CORPORATION - DELTA BREEZ VENTILATION FANS" +
"\r\nESSICK AIR PRODUCTS - COMMERCIAL AND INDUSTRIAL MAKE-UP AIR AND EVAPORATIVE COOLING SYSTEMS" +
"\r\nFABRIC AIR - FABRIC AIR DISPERSION PRODUCTS" +
"\r\nFANAM INC - CORROSION RESISTANT OR EXPLOSION PROOF BLOWERS AND FANS" +
"\r\nFILTRATION GROUP - FILTRATION SOLUTIONS TO IMPROVE IAQ" +
"\r\nFLEX MASTER - FLEX DUCT" +
"\r\nGPS - NEEDLEPOINT BI-POLAR IONIZATION FOR AIR PURIFICATION" +
"\r\nGREENHECK - FANS AND VENTILATORS, CENTRIFUGAL AND VANE AXIAL FANS, LABORATORY EXHAUST SYSTEMS, ENERGY RECOVERY VENTILATORS, 100% MAKE UP AIR UNITS, GRAVITY VENTILATORS, FIRE DAMPERS, SMOKE DAMPERS, COMBINATION FIRE SMOKE DAMPERS, CONTROL DAMPERS, CEILING RADIATION DAMPERS, PENTHOUSES, MIAMI-DADE COUNTY, APPROVED LOUVERS." +
"\r\nGRIPPLE - HVAC DUCTWORK HANGING SUPPORT" +
"\r\nJEREMIAS - PRE-MANUFACTURED DUCTWORK SYSTEMS, SINGLE-WALL, DOUBLE WALL, FIRE-RATED" +
"\r\nKELAIR - CUSTOM INDUSTRIAL DAMPER SOLUTIONS" +
"\r\nPOWERED AIRE - STAINLESS STEEL AIR CURTAINS" +
"\r\nPRICE INDUSTRIES - AIR DISTRIBUTION, VARIABLE AIR VOLUME SYSTEMS, CRITICAL ENVIRONMENTS, AIR FLOW CONTROL VALVES, CHILLED BEAMS, DISPLACEMENT VENTILATION, SOUND ATTENUATION, LAMINAR FLOW PATIENT ISOLATION, SURGICAL, PHARMACEUTICAL AND LABORATORY VENTILATION SYSTEMS" +
"\r\nQUEST - DEHUMIDIFICATION EQUIPMENT" +
"\r\nRESEARCH PRODUCTS CORP - SANTA-FE DEHUMIDIFIERS, APRILAIRE AIR PURIFICATION" +
"\r\nRGF - UV AND PHI-CELL FOR AIR, WATER AND FOOD PURIFICATION" +
"\r\nRPH - PIPE PORTAL SOLUTIONS FOR HIGH WINDS AND HARSH WEATHER APPLICATIONS" +
"\r\nSEIHO INTERNATIONAL - SPECIALTY DIFFUSERS" +
"\r\nSEMCO - SPIRAL DUCT SYSTEMS" +
"\r\nSPECIFIED CONTROLS - CARBON MONOXIDE FUME EXHAUST REMOVAL SYSTEMS" +
"\r\nSYSTEMAIR - ENERGY EFFICIENT CENTRIFUGAL AND AXIAL HIGH INDUCTION JET FANS TO VENTILATE ENCLOSED AND UNDERGROUND PARKING APPLICATIONS" +
"\r\nTOXALERT INC - CO2 AND GAS SENSORS" +
"\r\nXVENT BOX - WALL COLLARS, WALL CAPS AND BRICK VENTS" +
"\r\nYOUNG REGULATOR - DAMPERS, REGULATORS, REMOTE CONTROLS, VAV DIFFUSERS AND ACCESSORIES";

        /// <summary>
        /// Loaded cards live here as one .txt and one .info file per office, both named by Key.
        /// </summary>
        private static string Dir { get { return Path.Combine(U.AppData, "linecards"); } }
        private static string OfficePath { get { return Path.Combine(U.AppData, "linecard_office.txt"); } }
        /// <summary>
        /// Lowercases the name and turns each run of non-letters into one underscore. "West Palm
        /// Beach" gives "west_palm_beach", so its card file is west_palm_beach.txt.
        /// </summary>
        private static string Key(string office) { return Regex.Replace(office.ToLowerInvariant(), "[^a-z]+", "_"); }
        private static string TextPath(string office) { return Path.Combine(Dir, Key(office) + ".txt"); }
        private static string InfoPath(string office) { return Path.Combine(Dir, Key(office) + ".info"); }

        public static string Office
        {
            get
            {
                try
                {
                    string s = File.Exists(OfficePath) ? File.ReadAllText(OfficePath, Encoding.UTF8).Trim() : "";
                    // An empty, missing or unlisted name, or any read error, gives the first
                    // office.
                    return Array.IndexOf(Offices, s) >= 0 ? s : Offices[0];
                }
                catch { return Offices[0]; }
            }
            set
            {
                // Unlisted values are stored as the first office. A failed write goes to U.Note
                // instead of being thrown.
                try { U.WriteUtf8(OfficePath, Array.IndexOf(Offices, value) >= 0 ? value : Offices[0]); }
                catch (Exception ex) { U.Note("save line card office", ex); }
            }
        }

        /// <summary>
        /// Returns null for any office without a built-in card, and the first office is one of
        /// these.
        /// </summary>
        private static string BuiltIn(string office)
        {
            // Tampa/Orlando share one 2026 card; Miami/West Palm Beach share the September 3, 2026 card.
            if (office == "Tampa" || office == "Orlando") return TampaOrlando;
            if (office == "Miami" || office == "West Palm Beach") return SouthFlorida;
            return null;
        }
        private static string BuiltInLabel(string office)
        {
            if (office == "Tampa" || office == "Orlando") return "Tampa/Orlando 2026 card, built in";
            if (office == "Miami" || office == "West Palm Beach") return "South Florida card dated September 3, 2026, built in";
            return null;
        }
        /// <summary>
        /// Counts the saved file's raw characters, else the built-in card's, else returns 0; a read
        /// error falls back to the built-in length. The count can differ from what Text returns,
        /// since Text trims and passes through U.Clip with 20000.
        /// </summary>
        public static int CardLength(string office)
        {
            try { if (File.Exists(TextPath(office))) return File.ReadAllText(TextPath(office), Encoding.UTF8).Length; } catch { }
            string b = BuiltIn(office);
            return b != null ? b.Length : 0;
        }
        /// <summary>
        /// The first office always counts as having a card, even with no file at all. This matches
        /// the legacy-file fallback that Text keeps for that office alone.
        /// </summary>
        public static bool Has(string office)
        {
            return office == Offices[0] || BuiltIn(office) != null || File.Exists(TextPath(office));
        }

        public static string Text()
        {
            string office = Office;
            try
            {
                // A saved file is checked before the built-in card, so loading a card for an
                // office replaces its built-in one without touching the constant.
                if (File.Exists(TextPath(office))) return U.Clip(File.ReadAllText(TextPath(office), Encoding.UTF8).Trim(), 20000);
                string b = BuiltIn(office);
                if (b != null) return U.Clip(b.Trim(), 20000);
                // Older builds kept one card for every office. Keep using it for Jacksonville until
                // that office loads its own card.
                string legacy = Path.Combine(U.AppData, "linecard.txt");
                // The legacy file is read only for the first office, and only when that office has
                // no file of its own.
                if (office == Offices[0] && File.Exists(legacy)) return U.Clip(File.ReadAllText(legacy, Encoding.UTF8).Trim(), 20000);
            }
            catch (Exception ex) { U.Note("read line card", ex); }
            return null;
        }
        public static string Label()
        {
            string office = Office;
            try { if (File.Exists(InfoPath(office))) return office + " (" + File.ReadAllText(InfoPath(office), Encoding.UTF8).Trim() + ")"; } catch { }
            return office == Offices[0]
                ? "Jacksonville (built in, dated 2026-09-03)"
                : office + (BuiltInLabel(office) != null ? " (" + BuiltInLabel(office) + ")" : "");
        }
        public static string Short()
        {
            string office = Office;
            try { if (File.Exists(InfoPath(office))) return office + " (" + File.ReadAllText(InfoPath(office), Encoding.UTF8).Trim().Split(',')[0] + ")"; } catch { }
            if (office == "Tampa" || office == "Orlando") return "Tampa/Orlando 2026";
            if (office == "Miami" || office == "West Palm Beach") return "South Florida, Sep 3, 2026";
            // Only the first office reaches this line, since Office always returns a listed name.
            // The text here depends only on whether the legacy file exists.
            return File.Exists(Path.Combine(U.AppData, "linecard.txt")) ? office + " (newer card loaded)" : "Jacksonville, Sep 3, 2026";
        }

        // Adds a line card badge to an answer page, replacing any earlier one.
        public static string Stamp(string body)
        {
            try
            {
                // Short is HTML-encoded, so characters such as & or < in a file name stay text.
                string badge = "<span class=\"bdg\">Line card: " + WebUtility.HtmlEncode(Short()) + "</span>";
                // Old badges are removed first, so stamping a page twice leaves one badge. This
                // matches any span whose class starts with bdg and whose text begins with "Line
                // card:", up to its first closing span tag.
                body = Regex.Replace(body, "<span class=\"bdg[^\"]*\">\\s*Line card:.*?</span>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Match m = Regex.Match(body, "<p class=\"badges\">(.*?)</p>", RegexOptions.Singleline);
                // Subtracting 4, the length of "</p>", puts the badge inside the existing badges
                // paragraph just before its closing tag. "<p class="badges">A</p>" becomes "<p
                // class="badges">A<span ...>...</span></p>".
                if (m.Success) return body.Substring(0, m.Index + m.Length - 4) + badge + body.Substring(m.Index + m.Length - 4);
                Match h = Regex.Match(body, "</h1>");
                // Adding 5, the length of "</h1>", places a new badges paragraph right after the
                // first heading's closing tag.
                if (h.Success) return body.Substring(0, h.Index + 5) + "<p class=\"badges\">" + badge + "</p>" + body.Substring(h.Index + 5);
            }
            catch (Exception ex) { U.Note("line card badge", ex); }
            // With neither anchor, the page comes back with any old badge removed and no new one.
            return body;
        }

        // Builds the chosen office's card from a PDF or text file.
        public static void Load(string office, string file)
        {
            string text;
            if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // Init runs before the document is opened. Opening and reading happen inside the
                // lock on Pdfium.Gate, so they cannot overlap other code holding that lock. Each
                // page's text goes on its own line, and the out string is not used.
                Pdfium.Init();
                var sb = new StringBuilder();
                lock (Pdfium.Gate)
                using (var doc = new Pdfium.Doc(file))
                    for (int p = 0; p < doc.Pages; p++) { string s; sb.AppendLine(doc.Text(p, out s)); }
                text = sb.ToString();
            }
            else text = File.ReadAllText(file, Encoding.UTF8);
            // \r\n becomes \n, and runs of spaces and tabs collapse to one space while newlines
            // stay. "ABB\t -  DRIVES\r\n" becomes "ABB - DRIVES".
            text = Regex.Replace(text.Replace("\r\n", "\n"), @"[ \t]+", " ").Trim();
            // Fewer than 40 characters after cleanup counts as unreadable. The throw comes before
            // any write, so the office keeps its previous card and note.
            if (text.Length < 40)
                throw new Exception("No readable text in that file. If the line card is a scanned image, save it as a text file listing the manufacturers and products.");
            // The card is written before its .info note. The note records the file name without
            // its folder and the local date in invariant yyyy-MM-dd form.
            U.WriteUtf8(TextPath(office), text);
            U.WriteUtf8(InfoPath(office), Path.GetFileName(file) + ", loaded " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Order matters here. Index 0 is the default and fallback for Office, the office with the
        /// fixed label and the legacy-file fallback, and the one Has always reports as having a
        /// card.
        /// </summary>
        public static readonly string[] Offices = { "Jacksonville", "Tampa", "Orlando", "West Palm Beach", "Miami" };
    }
}
