/*
 * Scans spec text that has already been converted and reports each listed maker it finds, how
 * often it appears, and whether it is written as the basis of design. Sniff reads each PDF*.txt
 * file in one folder, runs every entry's Find pattern over the text, and merges the hits into one
 * Whiff per Key. The first hit whose own line or the line above matches BodWords marks that Whiff,
 * and later hits only add to its count. Each entry also carries canned text: jokes, the risk, and
 * the steps to counter it. Tips holds standalone advice lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CyreVan.AISearch
{
    // ==================================================================
    //  SMELL TEST. Reads the specs already converted to text, counts the
    //  named makers, and picks out the ones being written as the basis of
    //  design. Jokes live here so the tone stays consistent everywhere.
    // ==================================================================
    internal static class Smell
    {
        /// <summary>
        /// One maker to look for. Key must be unique across Rivals, because Sniff groups hits by
        /// it; two entries sharing a Key would merge into one Whiff, credited to whichever entry
        /// matched first.
        /// </summary>
        public sealed class Rival
        {
            public string Key;
            public string Name;
            public string What;                 // what they sell here
            /// <summary>
            /// Built with R, so case is ignored. Sniff counts every match, so a name repeated
            /// within one document counts each time.
            /// </summary>
            public Regex Find;
            /// <summary>
            /// One or more lines in the same joking voice; the entries here carry one or two.
            /// </summary>
            public string[] Jokes;
            public string Why;                  // what goes wrong for us as the equal
            public string How;                  // how to beat it on paper
        }
        /// <summary>
        /// Result for one maker. A Whiff is created only on that maker's first match, so Count is
        /// never zero in a returned list.
        /// </summary>
        public sealed class Whiff
        {
            public Rival Who;
            /// <summary>
            /// Total matches across every file read, not the number of files.
            /// </summary>
            public int Count;
            /// <summary>
            /// Once set, it stays set for the rest of the scan.
            /// </summary>
            public bool Bod;                    // written as the basis of design
        }

        /// <summary>
        /// Case-insensitive and compiled; each pattern is built once in a static field and reused
        /// for every file.
        /// </summary>
        static Regex R(string p) { return new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
        /// <summary>
        /// Accepts basis of design with spaces or hyphens between the words (BASIS-OF-DESIGN), BOD
        /// only as a whole word so a longer word containing it doesn't count, DESIGN IS BASED, and
        /// BASED ON or BASED UPON. The last form is broad: any nearby line saying based on counts.
        /// </summary>
        static readonly Regex BodWords = R("BASIS[\\s-]+OF[\\s-]+DESIGN|\\bBOD\\b|DESIGN\\s+IS\\s+BASED|BASED\\s+(?:UP)?ON\\b");

        /// <summary>
        /// Patterns run against each file in this order. They differ in strictness: some allow
        /// spaces or a hyphen inside the name, most use word boundaries so the name isn't found
        /// inside another word, and one needs a following word, so the bare name alone is not a
        /// hit.
        /// </summary>
        public static readonly Rival[] Rivals = new Rival[]
        {
            new Rival{ Key="cook", Name="Loren Cook", What="fans",
                Find=R("LOREN\\s*COOK"),
                Jokes=new[]{"Pee-yew! Is that... Loren Cook? Smells like a 1985 mechanical room in here.",
                            "Something's rotting in the fan schedule. Oh no. It's Loren Cook."},
                Why="Loren Cook is the basis of design, so the engineer drew their fans. Greenheck isn't the named product, so we need approval before bid day, or we can't sell it.",
                How=FanHow },
            new Rival{ Key="twincity", Name="Twin City Fan", What="fans",
                Find=R("TWIN\\s*CITY\\s*FAN"),
                Jokes=new[]{"Twin City Fan? That's double the stink."},
                Why="Twin City usually shows up on big centrifugal and industrial fans, and those selections are picky.",
                How="Match the wheel type (airfoil or backward inclined), arrangement, class and motor. Check the Greenheck industrial line with the rep before you promise an equal." },
            new Rival{ Key="pennbarry", Name="PennBarry", What="fans",
                Find=R("PENN\\s*-?\\s*BARRY"),
                Jokes=new[]{"PennBarry? Smells like a belt that's been slipping since Tuesday."},
                Why="With PennBarry as the basis, their sizes and sones are the target.",
                How=FanHow },
            new Rival{ Key="carnes", Name="Carnes", What="fans and air devices",
                Find=R("\\bCARNES\\b"),
                Jokes=new[]{"Carnes in here. Sniff sniff... that is not fresh air."},
                Why="Carnes models are the baseline, so every tag is written to their catalog.",
                How=FanHow },
            new Rival{ Key="acme", Name="Acme", What="fans",
                Find=R("\\bACME\\s+(?:ENGINEERING|FANS?)\\b"),
                Jokes=new[]{"Acme fans? Sounds like a cartoon. Smells like one too."},
                Why="Acme is the basis of design, so we need approval to get our fans in.",
                How=FanHow },
            new Rival{ Key="ruskin", Name="Ruskin", What="dampers and louvers",
                Find=R("\\bRUSKIN\\b"),
                Jokes=new[]{"Ruskin? I smell a leakage-class fight brewing."},
                Why="With Ruskin as the basis, every damper and louver rating is written to their catalog.",
                How=DamperHow },
            new Rival{ Key="pottorff", Name="Pottorff", What="dampers and louvers",
                Find=R("\\bPOTTORFF\\b"),
                Jokes=new[]{"Pottorff? Whew. That's a strong one."},
                Why="Pottorff is the basis for the dampers or louvers, so their ratings are the bar.",
                How=DamperHow },
            new Rival{ Key="titus", Name="Titus", What="air devices and VAV",
                Find=R("\\bTITUS\\b"),
                Jokes=new[]{"Titus on the air devices. Smells like a throw-and-NC battle."},
                Why="The diffuser and VAV schedules are built around Titus models and sizes.",
                How=AirHow },
            new Rival{ Key="krueger", Name="Krueger", What="air devices and VAV",
                Find=R("\\bKRUEGER\\b"),
                Jokes=new[]{"Krueger. Smells like a nightmare on Elm Street."},
                Why="Krueger models set the sizes, throws and NC we have to meet.",
                How=AirHow },
            new Rival{ Key="nailor", Name="Nailor", What="VAV boxes, dampers and grilles",
                Find=R("\\bNAILOR\\b"),
                Jokes=new[]{"Nailor? Something smells boxed up."},
                Why="Nailor is usually the VAV boxes, dampers or grilles, and their models set the bar.",
                How=AirHow },
        };

        /// <summary>
        /// Shared advice for several entries. These are const, so Rivals can use them even though
        /// it is declared above them. As static readonly fields they would still be null when
        /// Rivals is set up, because static fields are initialized in textual order, and How would
        /// be null.
        /// </summary>
        const string FanHow =
            "Select Greenheck at the same CFM, static and sones, keep the motor HP and voltage, then check the curb " +
            "size and weight. Find the 'or approved equal' or the list of acceptable makers, and get the substitution " +
            "request in early.";
        /// <summary>
        /// Shared by the damper and louver entries.
        /// </summary>
        const string DamperHow =
            "Match each damper's UL 555 hours, UL 555S leakage class, velocity and pressure ratings and actuator " +
            "voltage, and each louver's free area and water ratings. Greenheck makes the same types; check the ratings " +
            "model by model before you call it equal.";
        /// <summary>
        /// Shared by the air device and VAV entries.
        /// </summary>
        const string AirHow =
            "Match neck size, throw, NC, border and finish with Metal-Aire, and match VAV inlet sizes, NC and options " +
            "with Metal-Aire terminal units. Send it as an equal, with the comparison.";

        /// <summary>
        /// Returns one Whiff per maker found. Basis-of-design hits come first, then higher counts.
        /// A missing folder gives an empty list. GetFiles with no search option looks only in the
        /// top folder, and the PDF*.txt mask skips any other text files there.
        /// </summary>
        public static List<Whiff> Sniff(string textDir)
        {
            // Keyed by Rival.Key, so hits from every file add up in the same Whiff.
            var found = new Dictionary<string, Whiff>();
            try
            {
                if (!Directory.Exists(textDir)) return new List<Whiff>();
                foreach (string f in Directory.GetFiles(textDir, "PDF*.txt"))
                {
                    // An unreadable file is skipped, and the scan moves on to the next one.
                    string txt; try { txt = File.ReadAllText(f, Encoding.UTF8); } catch { continue; }
                    foreach (Rival r in Rivals)
                    {
                        foreach (Match m in r.Find.Matches(txt))
                        {
                            Whiff w;
                            if (!found.TryGetValue(r.Key, out w))
                            {
                                w = new Whiff { Who = r };
                                found[r.Key] = w;
                            }
                            w.Count++;
                            // The window check runs only until the first basis-of-design hit;
                            // after that, hits only raise Count.
                            if (!w.Bod)
                            {
                                // basis-of-design rule: "X is the basis of design" on the same line or the one before
                                int ls = m.Index > 0 ? txt.LastIndexOf('\n', m.Index - 1) : -1;
                                // ls is the newline ending the previous line, and ls2 is the one
                                // ending the line before that. A value of -1 means there is none,
                                // so from becomes 0 and the window starts at the beginning of the
                                // text. Example: with the phrase BASIS OF DESIGN on line two and
                                // the maker's name on line three, ls is the second newline and ls2
                                // the first, so the window holds lines two and three.
                                int ls2 = ls > 0 ? txt.LastIndexOf('\n', ls - 1) : -1;
                                // Searching from m.Index finds the newline that ends the match's
                                // own line; if there is none, the window runs to the end of the
                                // text.
                                int le = txt.IndexOf('\n', m.Index);
                                if (le < 0) le = txt.Length;
                                int from = ls2 + 1, to = le;
                                string window = txt.Substring(from, to - from);
                                // The window is just those two lines, so a phrase two lines above
                                // the name, or on the line below it, is not seen.
                                if (BodWords.IsMatch(window)) w.Bod = true;
                            }
                        }
                    }
                }
            }
            catch { }
            // Any exception during the scan ends it there, and what was gathered so far is
            // returned. OrderByDescending on a bool puts true before false.
            return found.Values.OrderByDescending(w => w.Bod).ThenByDescending(w => w.Count).ToList();
        }

        /// <summary>
        /// Standalone advice lines, most starting with the equipment they concern, so any one can
        /// be shown alone without context.
        /// </summary>
        public static readonly string[] Tips =
        {
            "Fans: select at the scheduled CFM and static, and keep the point off the steep left side of the curve. A stable operating point is a happy fan.",
            "Fans: if the schedule lists sones, beat them. In occupied rooms, sound is what people notice.",
            "Fans: check the motor is non-overloading across the whole curve, not just at the design point.",
            "Fans: EC motor or belt drive? If the schedule asks for speed control, an EC motor often covers it with no separate drive. Confirm the controls with the engineer.",
            "Fans: grab the voltage and phase from the schedule before you select. A 115/1 fan and a 460/3 fan are different animals.",
            "Roof fans: get the curb size and the wind requirements. Florida jobs often need Florida Building Code or Miami-Dade approvals.",
            "Kitchen exhaust fans need UL 762 and the grease options: hinge kit, cleanout port and grease collection.",
            "Lab exhaust: check stack discharge velocity and plume height, not just CFM.",
            "Fans: correct for elevation and air temperature when they're not standard. Hot air is lighter, and your static changes.",
            "Fans: match the drive arrangement and discharge the drawings show: upblast, downblast, inline or sidewall.",
            "Fans: don't forget the accessories the schedule asks for: disconnect, backdraft damper, bird screen, vibration isolation.",
            "Fire dampers: dynamic or static? Dynamic ones close against moving air. Check whether the fans shut down on alarm.",
            "Fire dampers: match the UL 555 rating (1.5 or 3 hours) to the wall or floor rating on the life safety plan.",
            "Combination fire/smoke dampers need a UL 555S leakage class and an actuator voltage. Class I is the tightest.",
            "Fire dampers: the standard fusible link is 165 F. Some smoke systems call for a higher-temperature link; read the spec.",
            "Control dampers: leakage class and maximum velocity drive the price. Don't add low-leakage seals the spec doesn't ask for.",
            "Motorized dampers: two-position or modulating? Get it right, or you'll get crushed on price.",
            "Dampers: use the material the spec calls for: galvanized, aluminum or stainless. Stainless costs a lot more.",
            "Fire dampers: sleeve length and mounting angles come with the install detail. Check it before you price.",
            "Louvers: check the free area and the beginning point of water penetration at the scheduled airflow.",
            "Louvers on the Florida coast: look for AMCA 550 wind-driven rain and AMCA 540 or Miami-Dade impact ratings.",
            "Louvers: drainable blade or storm-resistant? The spec decides, and storm-resistant is bigger and costs more.",
            "Louvers: get the finish right: mill, baked enamel or Kynar. Custom Kynar colors add lead time.",
            "VAV boxes: size the inlet for the max CFM at a sensible inlet velocity. Too small means noise.",
            "VAV boxes: check NC at max and min airflow for the room type.",
            "VAV boxes: the price drivers are the liner, transformer, controls (and who provides them), disconnect and casing gauge.",
            "VAV reheat: coil rows or electric heat kW come from the schedule. Check the voltage for electric heat.",
            "Fan-powered boxes: series or parallel? Series fans run all the time; parallel ones run on heat.",
            "Diffusers: match the neck size, the throw at the spec's terminal velocity, and the NC.",
            "Diffusers: the border has to fit the ceiling: lay-in, surface mount or spline. Check the reflected ceiling plan.",
            "Air devices: material and finish drive the price. Aluminum costs more than steel; custom colors cost more than white.",
            "Linear slots: count the slots, the active and inactive lengths, and the plenums.",
            "Return grilles: free area and face velocity keep them quiet.",
            "ERVs: look for AHRI 1060 certified wheels or cores, and check effectiveness at the design conditions.",
            "ERVs: frost control, bypass and filter MERV ratings change the price. Read the schedule notes.",
            "DOAS units: the real job is dehumidification at the design dew point, not just cooling tons.",
            "Make-up air units: heating type (gas, electric or none), temperature rise and burner turndown.",
            "Select from the schedule first, then read the spec for the options the schedule forgot.",
            "Use Greenheck CAPS for the selections and save the selection file with the job.",
            "Check unit weights and curb sizes against the structural and roof drawings.",
            "An addendum can change a schedule. Re-check the selections when one comes out.",
            "Flex duct: we always bid it. Thermaflex MK-E when it's named, otherwise Atco R6.",
            "Write the scheduled tag on every selection, so the submittal matches the drawings.",
            "If something can't be met, say so early. A deviation caught on bid day beats one caught at submittal.",
        };
    }
}
