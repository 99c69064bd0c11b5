/*
 * Gives television titles that several different shows share a distinct, suffixed form, using a
 * fixed table of (broadcast title, show identifier, replacement title) triples. The table is built
 * lazily on the first call to either public method. It is then held in two static structures: an
 * ordered list and a dictionary keyed by the identifier. CheckName uses the dictionary to rename
 * one scheduled recording in memory when its event identifier and current name both match an
 * entry. CorrectDuplicationShowNames walks the whole list and rewrites matching EPG_EVENT rows
 * inside one database transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace TalneNia.Utility
{
    /// <summary>
    /// Holds only static state and static methods, so the table is loaded once per process and
    /// shared by every caller of CheckName and CorrectDuplicationShowNames.
    /// </summary>
    public class SchedulesDirectDuplicates
    {
        /// <summary>
        /// The ordered source table. It stays null until LoadDuplicates runs, and both public
        /// methods use that null as their "not loaded yet" test. In each tuple, Item1 is the title
        /// a record must currently carry, Item2 is the identifier key, and Item3 is the title
        /// written in its place. The list keeps every tuple, including ones whose Item2 repeats, so
        /// the database pass runs one UPDATE per tuple.
        /// </summary>
        static List<Tuple<string, string, string>> duplicateShowNames = null;
        /// <summary>
        /// Maps Item2 to its tuple for constant-time lookup in CheckName. It is filled at the end
        /// of LoadDuplicates from the same tuple instances held by the list. Because it is keyed by
        /// identifier alone, when two tuples share an Item2 only the one added later survives here,
        /// while the list still holds both.
        /// </summary>
        static Dictionary<string, Tuple<string, string, string>> tuppleLookup = new Dictionary<string, Tuple<string, string, string>>();

        /// <summary>
        /// Replaces duplicateShowNames with a fresh list on every call and then rebuilds the lookup
        /// with indexer assignment. Calling it again therefore neither appends a second copy of the
        /// table nor throws on keys that already exist. Entry order matters only where identifiers
        /// repeat: the later tuple wins in the dictionary, and the list order is the order in which
        /// CorrectDuplicationShowNames issues its UPDATEs.
        /// </summary>
        private static void LoadDuplicates()
        {
            // The list is assigned before any tuple is added. From this point on the null test in
            // the public methods already treats the table as loaded.
            duplicateShowNames = new List<Tuple<string, string, string>>();
            // Worked example: an event whose UniqueID is "EP038712620005" (14 characters, "EP"
            // prefix) gives the key "SH03871262" in CheckName. That key selects this tuple, so a
            // recording named "the wonder years" (the case differs but the comparison ignores
            // case) is renamed to "The Wonder Years (2021)". A recording with the same name under
            // the key on the next line gets "(1993)" instead.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Wonder Years", "SH03871262", "The Wonder Years (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Wonder Years", "SH00019091", "The Wonder Years (1993)"));
            // A title listed under only one identifier is still rewritten whenever that identifier
            // and the name match. The code never checks whether another entry shares the title;
            // the key lookup alone decides.
            duplicateShowNames.Add(new Tuple<string, string, string>("Adam-12", "SH00000113", "Adam-12 (1971)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Addams Family", "SH00520650", "The Addams Family (1973)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Addams Family", "SH00000115", "The Addams Family (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("ALF", "SH00000181", "ALF (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Alfred Hitchcock Presents", "SH00000184", "Alfred Hitchcock Presents (1959)"));
            // Four identifiers share the broadcast title "Alice", and each has its own
            // replacement. After renaming, recordings from these four keys no longer share a name.
            duplicateShowNames.Add(new Tuple<string, string, string>("Alice", "SH03605612", "Alice (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Alice", "SH01528507", "Alice (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Alice", "SH01134236", "Alice (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Alice", "SH00000188", "Alice (1985)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("All Creatures Great & Small", "SH00000201", "All Creatures Great & Small (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Amazing Grace", "SH02518047", "Amazing Grace (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Amazing Grace", "SH02326267", "Amazing Grace (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Amazing Grace", "SH00953569", "Amazing Grace (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Amazing Stories", "SH00000235", "Amazing Stories (1987)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("American Gothic", "SH00153881", "American Gothic (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Angel", "SH00317395", "Angel (2004)"));
            // Several Animaniacs identifiers map to the same replacement text: three give "(2021)"
            // and two give "(2019)". Recordings under those keys are renamed but still share a
            // title with one another. Only the identifiers differ, so the lookup has no collision.
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH03587993", "Animaniacs (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH00080987", "Animaniacs (2016)"));
            // List order is not sorted by suffix; "(2019)" follows "(2016)" here. Distinct keys
            // make the order irrelevant to CheckName, and each UPDATE touches only rows with its
            // own identifier, so the order of these rows in the database pass does not change the
            // outcome either.
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH02620620", "Animaniacs (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH00000350", "Animaniacs (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH00203652", "Animaniacs (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH01268080", "Animaniacs (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH02567541", "Animaniacs (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Animaniacs", "SH00729543", "Animaniacs (2006)"));
            // Archer's later two identifiers both produce "Archer (2020)". Like the Animaniacs
            // group, they are renamed to one shared string.
            duplicateShowNames.Add(new Tuple<string, string, string>("Archer", "SH01216702", "Archer (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Archer", "SH01920461", "Archer (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Archer", "SH02025344", "Archer (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Are You Afraid of the Dark?", "SH03317340", "Are You Afraid of the Dark? (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Are You Afraid of the Dark?", "SH00036521", "Are You Afraid of the Dark? (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Astro Boy", "SH00000426", "Astro Boy (1980)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Astro Boy", "SH01840147", "Astro Boy (1963)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Astronauts", "SH03649032", "The Astronauts (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Astronauts", "SH03649039", "The Astronauts (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Astronauts", "SH03785887", "The Astronauts (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Avengers", "SH00328427", "The Avengers (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Avengers", "SH00004206", "The Avengers (1969)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Baby-Sitters Club", "SH00012002", "The Baby-Sitters Club (1990)"));
            // "Batman" and "The Batman" are separate entries with different Item1 values. The name
            // test compares whole strings, so a record titled "The Batman" under the key on this
            // line would not match and would keep its name.
            duplicateShowNames.Add(new Tuple<string, string, string>("Batman", "SH00000490", "Batman (1968)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Batman", "SH00684279", "The Batman (2008)"));
            // Both BattleBots identifiers lead to "BattleBots (2021)". The two recordings end up
            // with identical titles after renaming.
            duplicateShowNames.Add(new Tuple<string, string, string>("BattleBots", "SH02124255", "BattleBots (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("BattleBots", "SH03810218", "BattleBots (2021)"));
            // The four Battlestar Galactica identifiers each get a distinct suffix. A recording
            // under any one of these keys is renamed independently of the others.
            duplicateShowNames.Add(new Tuple<string, string, string>("Battlestar Galactica", "SH00710749", "Battlestar Galactica (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Battlestar Galactica", "SH00728337", "Battlestar Galactica (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Battlestar Galactica", "SH00618571", "Battlestar Galactica (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Battlestar Galactica", "SH00000492", "Battlestar Galactica (1979)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Beast", "SH01111076", "The Beast (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Beautiful People", "SH00760030", "Beautiful People (2006)"));
            // "Beauty and the Beast" (spelled "and") and "Beauty & the Beast" (spelled "&") are
            // different Item1 strings. Ignoring case does not make "and" equal to "&", so each
            // identifier only renames a record carrying its own spelling.
            duplicateShowNames.Add(new Tuple<string, string, string>("Beauty and the Beast", "SH01569394", "Beauty and the Beast (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Beauty & the Beast", "SH01363756", "Beauty & the Beast (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Beauty & the Beast", "SH01162574", "Beauty & the Beast (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Beverly Hills, 90210", "SH00016825", "Beverly Hills, 90210 (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Big Bad World", "SH02060719", "Big Bad World (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Big Bad World", "SH00378139", "Big Bad World (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Big House", "SH00247620", "The Big House (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bionic Woman", "SH00930788", "Bionic Woman (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bionic Woman", "SH00000584", "Bionic Woman (1977)"));
            // "Blade: The Series" and "Blade" differ in text, so each key requires its exact
            // title. A record named "Blade" under this key stays unchanged.
            duplicateShowNames.Add(new Tuple<string, string, string>("Blade: The Series", "SH00832921", "Blade: The Series (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Blade", "SH01516784", "Blade (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bleak House", "SH00016833", "Bleak House (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bliss", "SH02946612", "Bliss (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bliss", "SH02149422", "Bliss (2015)"));
            // Seven Bluey identifiers collapse onto three replacement strings. Recordings from
            // different keys can still end up with the same suffixed title.
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03291521", "Bluey (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03292822", "Bluey (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03060084", "Bluey (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03463344", "Bluey (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03298651", "Bluey (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03383899", "Bluey (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bluey", "SH03974179", "Bluey (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bob the Builder", "SH00326087", "Bob the Builder (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bob the Builder", "SH02567852", "Bob the Builder (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Border", "SH01231348", "The Border (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bordertown", "SH01825901", "Bordertown (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Bridge", "SH02506803", "The Bridge (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Bridge", "SH01621483", "The Bridge (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Bridge", "SH03306966", "The Bridge (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Bridge", "SH01158427", "The Bridge (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Brotherhood", "SH00830603", "Brotherhood (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Brothers", "SH01157707", "Brothers (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Buck Rogers", "SH00039008", "Buck Rogers (1950)"));
            // Every identifier in this Bull group maps to the same "Bull (2021)". The rows differ
            // only by key, so renaming them gives no distinction among them.
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02433697", "Bull (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02472791", "Bull (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02527655", "Bull (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02638530", "Bull (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02649588", "Bull (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Bull", "SH02750439", "Bull (2021)"));
            // Titles containing an apostrophe, such as "Burke's Law", reach the database only as
            // bound parameter values in CorrectDuplicationShowNames. The apostrophe therefore
            // needs no quoting in the SQL text. In the debug log it simply appears inside the
            // single quotes the message adds.
            duplicateShowNames.Add(new Tuple<string, string, string>("Burke's Law", "SH00000716", "Burke's Law (1964)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cake", "SH03304510", "Cake (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cake", "SH00854972", "Cake (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cake", "SH03018413", "Cake (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cannonball", "SH03539712", "Cannonball (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Cape", "SH01279165", "The Cape (2011)"));
            // "Capture" and "The Capture" sit on different identifiers with different Item1
            // strings. Each renames only a record whose name equals its own form.
            duplicateShowNames.Add(new Tuple<string, string, string>("Capture", "SH01719673", "Capture (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Capture", "SH03426542", "The Capture (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Carol Burnett Show", "SH00000800", "The Carol Burnett Show (1978)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Celebrity Family Feud", "SH02163959", "Celebrity Family Feud (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Champions", "SH03633919", "Champions (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Champions", "SH02695599", "Champions (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charlie's Angels", "SH01419394", "Charlie's Angels (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charlie's Angels", "SH00000877", "Charlie's Angels (1981)"));
            // Charmed has six identifiers. Two of them share "(2021)" and the rest are distinct,
            // so the two "(2021)" keys produce the same title.
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH02973031", "Charmed (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH03278529", "Charmed (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH03253297", "Charmed (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH00274172", "Charmed (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH00920531", "Charmed (2002)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Charmed", "SH00427439", "Charmed (2001)"));
            // The first three The Chase identifiers all yield "The Chase (2021)". The remaining
            // two have their own suffixes.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Chase", "SH01289631", "The Chase (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Chase", "SH03676574", "The Chase (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Chase", "SH03867968", "The Chase (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Chase", "SH02567679", "The Chase (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Chase", "SH01766415", "The Chase (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cheer", "SH01547112", "Cheer (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Childrens Hospital", "SH01298444", "Childrens Hospital (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The City", "SH01110679", "The City (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The City", "SH01286490", "The City (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Clangers", "SH02201604", "Clangers (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Clangers", "SH02216310", "Clangers (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Clangers", "SH02224414", "Clangers (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Class", "SH00848765", "The Class (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Class", "SH02521811", "Class (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Cleaner", "SH03983739", "The Cleaner (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Cleaner", "SH01064453", "The Cleaner (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Closer", "SH00745376", "The Closer (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Closer", "SH02656585", "The Closer (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cobra", "SH03506132", "Cobra (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Code", "SH03787569", "The Code (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Code", "SH02971608", "The Code (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Code", "SH01989376", "The Code (2016)"));
            // Cold Case Files lists six identifiers. The key on this line and the one after it
            // share "(2021)". The "(2020)" replacement appears twice, here further down and again
            // on the last entry of the group, so those two keys also rename to the same text.
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH02608636", "Cold Case Files (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH02625526", "Cold Case Files (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH03495489", "Cold Case Files (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH00508651", "Cold Case Files (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH01599455", "Cold Case Files (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cold Case Files", "SH00398478", "Cold Case Files (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Colony", "SH01159376", "The Colony (2010)"));
            // "The Colony" and "Colony" are distinct names on distinct keys. Dropping the article
            // is enough to make the name comparison fail.
            duplicateShowNames.Add(new Tuple<string, string, string>("Colony", "SH02250426", "Colony (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Columbo", "SH00001005", "Columbo (1994)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Columbo", "SH00041101", "Columbo (1992)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Columbo", "SH02000432", "Columbo (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Conan", "SH01332392", "Conan (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Conan", "SH00232040", "Conan (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Conviction", "SH02432648", "Conviction (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Conviction", "SH00808411", "Conviction (2006)"));
            // "The Coroner" and "Coroner" are separate names. The three "Coroner" keys that follow
            // give two "(2021)" results and one "(2020)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Coroner", "SH02360028", "The Coroner (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Coroner", "SH02977669", "Coroner (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Coroner", "SH03252560", "Coroner (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Coroner", "SH03240248", "Coroner (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Couples Therapy", "SH03285745", "Couples Therapy (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Couples Therapy", "SH01539044", "Couples Therapy (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Couples Therapy", "SH00378317", "Couples Therapy (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cowboy Bebop", "SH00462579", "Cowboy Bebop (2001)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cowboy Bebop", "SH00225824", "Cowboy Bebop (1999)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cowboy Bebop", "SH00098396", "Cowboy Bebop (1995)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crashing", "SH02560280", "Crashing (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crashing", "SH00923727", "Crashing (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crashing", "SH00437028", "Crashing (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Crew", "SH04045692", "The Crew (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Crew", "SH02617835", "The Crew (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crisis", "SH01738738", "Crisis (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crossroads", "SH02380855", "Crossroads (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Crossroads", "SH02038296", "Crossroads (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Cupid", "SH01085598", "Cupid (2009)"));
            // Dallas has four identifiers. The two at the end share "(2021)", and the first two
            // keep distinct suffixes.
            duplicateShowNames.Add(new Tuple<string, string, string>("Dallas", "SH01481224", "Dallas (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dallas", "SH00001146", "Dallas (1991)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dallas", "SH00747366", "Dallas (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dallas", "SH01235636", "Dallas (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Danger Mouse", "SH02274411", "Danger Mouse (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dark Shadows", "SH00001164", "Dark Shadows (1967)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Daybreak", "SH02239504", "Daybreak (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Daybreak", "SH01873541", "Daybreak (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Daybreak", "SH00417727", "Daybreak (2001)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deadline", "SH02844444", "Deadline (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deadly Games", "SH00001200", "Deadly Games (1992)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deception", "SH02696607", "Deception (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deception", "SH01567930", "Deception (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Deep", "SH02326083", "The Deep (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deep Water", "SH02604295", "Deep Water (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Defenders", "SH01280089", "The Defenders (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dennis the Menace", "SH00001220", "Dennis the Menace (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dennis the Menace", "SH00001219", "Dennis the Menace (1963)"));
            // All three Deputy identifiers give "Deputy (2020)". Renaming leaves them
            // indistinguishable by title.
            duplicateShowNames.Add(new Tuple<string, string, string>("Deputy", "SH03228538", "Deputy (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deputy", "SH03349155", "Deputy (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Deputy", "SH03935379", "Deputy (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Dick Van Dyke Show", "SH00001257", "The Dick Van Dyke Show (1966)"));
            // The two Doctor Who keys in the middle both produce "(2010)". The other three are
            // distinct.
            duplicateShowNames.Add(new Tuple<string, string, string>("Doctor Who", "SH00750178", "Doctor Who (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Doctor Who", "SH01008517", "Doctor Who (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Doctor Who", "SH02567498", "Doctor Who (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Doctor Who", "SH01548895", "Doctor Who (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Doctor Who", "SH00001301", "Doctor Who (1989)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dracula", "SH01595024", "Dracula (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dragnet", "SH00550492", "Dragnet (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dragnet", "SH00001345", "Dragnet (1969)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("DuckTales", "SH02635231", "DuckTales (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("DuckTales", "SH00001362", "DuckTales (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dynasty", "SH02698356", "Dynasty (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dynasty", "SH02929838", "Dynasty (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Dynasty", "SH00001371", "Dynasty (1989)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Eleventh Hour", "SH01058722", "The Eleventh Hour (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Empire", "SH01921328", "Empire (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Empire", "SH02223423", "Empire (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Empire", "SH01134035", "Empire (2014)"));
            // The first two Equalizer keys share "(2021)", and the third has "(1985)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Equalizer", "SH03511596", "The Equalizer (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Equalizer", "SH03705897", "The Equalizer (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Equalizer", "SH00004265", "The Equalizer (1985)"));
            // Short names such as "ER" are handled like any other. The test is an exact
            // culture-aware case-insensitive string comparison, not a substring or prefix check,
            // so longer titles that merely contain "ER" are never affected.
            duplicateShowNames.Add(new Tuple<string, string, string>("ER", "SH00115131", "ER (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("ER", "SH00295236", "ER (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Eve", "SH00597606", "Eve (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Everything's Relative", "SH00860175", "Everything's Relative (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Faking It", "SH01864004", "Faking It (2016)"));
            // "Family", "The Family", "Family Affair", "Family Law", "The Family Man" and "Family
            // Tree" are separate Item1 values. Because matching is whole-string, none of them can
            // rename a record that carries another of these titles.
            duplicateShowNames.Add(new Tuple<string, string, string>("Family", "SH00001545", "Family (1980)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Family", "SH02184697", "The Family (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Family Affair", "SH00001546", "Family Affair (1971)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Family Law", "SH03905844", "Family Law (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Family Law", "SH04028836", "Family Law (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Family Law", "SH00320804", "Family Law (2002)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Family Man", "SH03311302", "The Family Man (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Family Tree", "SH01675854", "Family Tree (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Fantastic Four", "SH00114832", "Fantastic Four (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Fantasy Island", "SH03719776", "Fantasy Island (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Fantasy Island", "SH00001563", "Fantasy Island (1981)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Father Brown", "SH01725457", "Father Brown (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Father Brown", "SH01934215", "Father Brown (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Father Brown", "SH02567991", "Father Brown (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Father Brown", "SH00194414", "Father Brown (1974)"));
            // The first four FBI keys all map to "FBI (2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("FBI", "SH02971514", "FBI (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("FBI", "SH03010063", "FBI (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("FBI", "SH03069697", "FBI (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("FBI", "SH03070485", "FBI (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("FBI", "SH03283496", "FBI (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Filthy Rich", "SH03228544", "Filthy Rich (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("A Fine Romance", "SH00000054", "A Fine Romance (1982)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Fix", "SH02970529", "The Fix (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Fix", "SH03221107", "The Fix (2019)"));
            // The Flash spans six identifiers. The first three share "(2021)", and the others each
            // get a different suffix.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH01922936", "The Flash (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH01958098", "The Flash (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH02009263", "The Flash (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH02232971", "The Flash (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH00082716", "The Flash (1991)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Flash", "SH00316989", "The Flash (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("FlashForward", "SH01157940", "FlashForward (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Flash Gordon", "SH00945608", "Flash Gordon (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Flash Gordon", "SH00109332", "Flash Gordon (1954)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Flipper", "SH02604637", "Flipper (1964)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("For the People", "SH02696614", "For the People (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("For the People", "SH00184455", "For the People (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Forever", "SH01921793", "Forever (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Forsyte Saga", "SH00505794", "The Forsyte Saga (2014)"));
            // A name made only of digits, such as "4400", goes through the same string comparison.
            // Nothing in either method parses a title as a number.
            duplicateShowNames.Add(new Tuple<string, string, string>("4400", "SH03902831", "4400 (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Freakshow", "SH01671666", "Freakshow (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Freakshow", "SH01419069", "Freakshow (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Friends", "SH00115127", "Friends (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Friends", "SH01701724", "Friends (2002)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Friends", "SH00354254", "Friends (1999)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Friends", "SH02059454", "Friends (1995)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Frontline", "SH00001762", "Frontline (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Fugitive", "SH00004278", "The Fugitive (1966)"));
            // The middle two The Game keys share "(2014)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Game", "SH00848609", "The Game (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Game", "SH01873280", "The Game (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Game", "SH02020550", "The Game (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Game", "SH01359421", "The Game (2010)"));
            // "Game On" (no punctuation) and "Game On!" further down are different strings. A
            // record whose name includes the exclamation mark only matches the "Game On!" entries
            // with their own keys.
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH04048964", "Game On (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH01869921", "Game On (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH01870939", "Game On (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH01875550", "Game On (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH02044414", "Game On (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On", "SH00283824", "Game On (2008)"));
            // These "Game On!" tuples keep the exclamation mark in both Item1 and Item3. The mark
            // is therefore carried into the new title as well.
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On!", "SH03359433", "Game On! (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On!", "SH03298779", "Game On! (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Game On!", "SH02759000", "Game On! (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Games People Play", "SH03194356", "Games People Play (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Genius", "SH02633197", "Genius (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Genius", "SH02409156", "Genius (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Get Smart", "SH00001826", "Get Smart (1970)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Get Smart", "SH01796884", "Get Smart (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Get Smart", "SH01858492", "Get Smart (2012)"));
            // All three The Ghost Squad identifiers produce "The Ghost Squad (2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Ghost Squad", "SH03293902", "The Ghost Squad (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Ghost Squad", "SH03874108", "The Ghost Squad (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Ghost Squad", "SH03935225", "The Ghost Squad (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Girlfriends", "SH02893618", "Girlfriends (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Girlfriends", "SH00384993", "Girlfriends (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Godzilla: The Series", "SH03755878", "Godzilla: The Series (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Goldbergs", "SH01739617", "The Goldbergs (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Goldbergs", "SH01769684", "The Goldbergs (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Goldbergs", "SH02448858", "The Goldbergs (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Goldbergs", "SH00039467", "The Goldbergs (1953)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Good Grief", "SH03975220", "Good Grief (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Guys", "SH01235172", "The Good Guys (2010)"));
            // The Good Life has seven identifiers, and the two in the middle share "(2005)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH03477473", "The Good Life (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH02283526", "The Good Life (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH01219070", "The Good Life (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH00740922", "The Good Life (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH00743863", "The Good Life (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH03069581", "The Good Life (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Good Life", "SH01269761", "The Good Life (1976)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Gossip Girl", "SH00027476", "Gossip Girl (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Gossip Girl", "SH00932206", "Gossip Girl (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Gossip Girl", "SH01207339", "Gossip Girl (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Grid", "SH01311106", "The Grid (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Guilt", "SH03315923", "Guilt (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Guilt", "SH03410097", "Guilt (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Guilt", "SH02406801", "Guilt (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Guilt", "SH01742738", "Guilt (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hard Knocks", "SH02253129", "Hard Knocks (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hardball", "SH03459586", "Hardball (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hardball", "SH03768109", "Hardball (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Hardy Boys", "SH03365992", "The Hardy Boys (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Haunted", "SH02800608", "Haunted (2021)"));
            // The name is stored with the digit zero ("Five-0"). The comparison is character-exact
            // apart from case, so a name spelled with the letter O would not match any of these
            // tuples.
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawaii Five-0", "SH01280063", "Hawaii Five-0 (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawaii Five-0", "SH01309870", "Hawaii Five-0 (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawaii Five-0", "SH01335480", "Hawaii Five-0 (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawaii Five-0", "SH00002014", "Hawaii Five-0 (1980)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawkeye", "SH00114065", "Hawkeye (1995)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hawkeye", "SH02920671", "Hawkeye (1957)"));
            // "HeartBeat" and "Heartbeat" appear under the same two identifiers. In the dictionary
            // the later pair overwrites this pair, so CheckName always renames to the "Heartbeat"
            // spelling. Since it ignores case, it still matches a record named "HeartBeat". The
            // list keeps all four tuples, so the database pass runs a separate UPDATE for each
            // spelling.
            duplicateShowNames.Add(new Tuple<string, string, string>("HeartBeat", "SH02581768", "HeartBeat (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("HeartBeat", "SH00104039", "HeartBeat (2004)"));
            // These two tuples replace the two above in tuppleLookup, because the loop at the end
            // of LoadDuplicates assigns keys by indexer in list order.
            duplicateShowNames.Add(new Tuple<string, string, string>("Heartbeat", "SH02581768", "Heartbeat (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Heartbeat", "SH00104039", "Heartbeat (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Heartland", "SH00959462", "Heartland (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Heartland", "SH01317067", "Heartland (2018)"));
            // All three The Heist identifiers give "The Heist (2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Heist", "SH00739929", "The Heist (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Heist", "SH01225238", "The Heist (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Heist", "SH03792228", "The Heist (2021)"));
            // Here and Now has five identifiers, and the first two share "(2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Here and Now", "SH00559131", "Here and Now (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Here and Now", "SH01079685", "Here and Now (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Here and Now", "SH02838861", "Here and Now (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Here and Now", "SH01486557", "Here and Now (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Here and Now", "SH00924472", "Here and Now (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hidden", "SH03010087", "Hidden (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Home Fires", "SH02200954", "Home Fires (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Home Free", "SH02177381", "Home Free (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hot Pursuit", "SH01676454", "Hot Pursuit (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hot Pursuit", "SH01125979", "Hot Pursuit (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hot Pursuit", "SH00296536", "Hot Pursuit (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Human Target", "SH01157726", "Human Target (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hundred", "SH02841459", "Hundred (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunted", "SH02279526", "Hunted (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunted", "SH01565483", "Hunted (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunter", "SH00002174", "Hunter (1991)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunter", "SH03067824", "Hunter (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunter x Hunter", "SH01149158", "Hunter x Hunter (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunters", "SH03917008", "Hunters (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Hunters", "SH02351632", "Hunters (2016)"));
            // "iCarly" starts with a lower-case letter. The case-insensitive comparison in
            // CheckName matches it in any capitalisation, but the replacement keeps the casing
            // stored in Item3.
            duplicateShowNames.Add(new Tuple<string, string, string>("iCarly", "SH00955679", "iCarly (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("iCarly", "SH01200854", "iCarly (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("iCarly", "SH01352105", "iCarly (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("iCarly", "SH02022937", "iCarly (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ice", "SH02949273", "Ice (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ice", "SH03762353", "Ice (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("In the Dark", "SH02973174", "In the Dark (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("In the Dark", "SH02748668", "In the Dark (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("In the Dark", "SH01588044", "In the Dark (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Incredible Hulk", "SH00188918", "The Incredible Hulk (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Incredible Hulk", "SH01765601", "The Incredible Hulk (1983)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Incredible Hulk", "SH03016638", "The Incredible Hulk (1980)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Industry", "SH03621921", "Industry (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Infamous", "SH03175802", "Infamous (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Innocent", "SH02930306", "Innocent (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Inspector Gadget", "SH02089242", "Inspector Gadget (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Inspector Gadget", "SH02272506", "Inspector Gadget (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Inspector Gadget", "SH00017440", "Inspector Gadget (1986)"));
            // The first two Intelligence keys both yield "(2014)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Intelligence", "SH01739865", "Intelligence (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Intelligence", "SH01827606", "Intelligence (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Intelligence", "SH00862233", "Intelligence (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Invasion", "SH01732384", "Invasion (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Invasion", "SH00753735", "Invasion (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Invisible Man", "SH01985641", "The Invisible Man (1958)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ironside", "SH01738789", "Ironside (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("It Takes a Thief", "SH00718314", "It Takes a Thief (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jericho", "SH02351263", "Jericho (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jericho", "SH00848758", "Jericho (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jessie", "SH01448290", "Jessie (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jessie", "SH01476213", "Jessie (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Job", "SH01568698", "The Job (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jonny Quest", "SH00002396", "Jonny Quest (1965)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jonny Quest", "SH00195749", "Jonny Quest (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Jonny Quest", "SH01462260", "Jonny Quest (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Justice", "SH03133179", "Justice (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Kennedys", "SH02350291", "The Kennedys (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Killer Camp", "SH03542235", "Killer Camp (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Killer Camp", "SH01394263", "Killer Camp (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kingdom", "SH01939552", "Kingdom (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kingdom", "SH02359705", "Kingdom (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kingdom", "SH00932409", "Kingdom (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Knight Rider", "SH01046951", "Knight Rider (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Knight Rider", "SH00002485", "Knight Rider (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Knight Rider", "SH00954760", "Knight Rider (1984)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kojak", "SH00002490", "Kojak (1975)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kung Fu", "SH03516022", "Kung Fu (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Kung Fu", "SH00002500", "Kung Fu (1975)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lab Rats", "SH01518808", "Lab Rats (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lab Rats", "SH01531059", "Lab Rats (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lassie", "SH00002534", "Lassie (1970)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lassie", "SH03747602", "Lassie (1954)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Last Man Standing", "SH01419581", "Last Man Standing (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Last Resort", "SH01568271", "Last Resort (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Leave It to Beaver", "SH00002560", "Leave It to Beaver (1963)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Legend Quest", "SH01410875", "Legend Quest (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Legit", "SH01577180", "Legit (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Librarians", "SH01923400", "The Librarians (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Librarians", "SH02036223", "The Librarians (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Life", "SH01239537", "Life (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Life", "SH00930790", "Life (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Life", "SH01194979", "Life (2009)"));
            // "The Life of Riley" and "Life of Riley" are separate names on separate keys.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Life of Riley", "SH01719788", "The Life of Riley (1949)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Life of Riley", "SH01058279", "Life of Riley (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lights Out", "SH01353896", "Lights Out (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Lone Ranger", "SH01545902", "The Lone Ranger (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Lone Ranger", "SH00002656", "The Lone Ranger (1957)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lonesome Dove", "SH00061581", "Lonesome Dove (1989)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lost in Space", "SH02907010", "Lost in Space (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Lost in Space", "SH00002675", "Lost in Space (1968)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Love Connection", "SH02602841", "Love Connection (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Lying Game", "SH01400124", "The Lying Game (2012)"));
            // MacGyver has six identifiers that fold into four replacement strings. The pairs
            // "(2021)" and "(2019)" each still collide after renaming.
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH02433705", "MacGyver (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH02539930", "MacGyver (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH02472797", "MacGyver (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH02858486", "MacGyver (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH02798009", "MacGyver (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("MacGyver", "SH00002714", "MacGyver (1992)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mad Dogs", "SH02112711", "Mad Dogs (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Magician", "SH00002744", "The Magician (1973)"));
            // "Magnum, P.I." (with the comma) and "Magnum P.I." (without) differ by one character.
            // Each key therefore only renames a record with its own punctuation. The three
            // comma-less keys below all map to the same "(2021)" title.
            duplicateShowNames.Add(new Tuple<string, string, string>("Magnum, P.I.", "SH00002745", "Magnum, P.I. (1988)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Magnum P.I.", "SH02971537", "Magnum P.I. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Magnum P.I.", "SH03010061", "Magnum P.I. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Magnum P.I.", "SH03346686", "Magnum P.I. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Manhunt", "SH03182192", "Manhunt (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Manhunt", "SH00688072", "Manhunt (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Manhunt", "SH00633771", "Manhunt (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Mask", "SH00150329", "The Mask (1996)"));
            // The five Match Game identifiers each have a different suffix.
            duplicateShowNames.Add(new Tuple<string, string, string>("Match Game", "SH03997624", "Match Game (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Match Game", "SH02420905", "Match Game (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Match Game", "SH00277877", "Match Game (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Match Game", "SH01587255", "Match Game (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Match Game", "SH00169439", "Match Game (1973)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Max Steel", "SH01693703", "Max Steel (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Max Steel", "SH00357129", "Max Steel (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Melrose Place", "SH00032275", "Melrose Place (1999)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Messiah", "SH03483837", "Messiah (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Messiah", "SH00445758", "Messiah (2001)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mike Hammer", "SH00017671", "Mike Hammer (1958)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Miracle Workers", "SH03112708", "Miracle Workers (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Miracle Workers", "SH03112712", "Miracle Workers (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Miracle Workers", "SH03209472", "Miracle Workers (2019)"));
            // The first two Missing keys share "(2021)". "The Missing" below is a separate name.
            duplicateShowNames.Add(new Tuple<string, string, string>("Missing", "SH00590176", "Missing (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Missing", "SH03855226", "Missing (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Missing", "SH01419442", "Missing (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Missing", "SH01289229", "Missing (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Missing", "SH00666414", "Missing (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Missing", "SH02039544", "The Missing (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mission: Impossible", "SH00002928", "Mission: Impossible (1973)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mission: Impossible", "SH01568288", "Mission: Impossible (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mission: Impossible", "SH01124877", "Mission: Impossible (2008)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Monkees", "SH00004342", "The Monkees (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mr. Bean", "SH00015464", "Mr. Bean (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mr. Bean", "SH00066508", "Mr. Bean (1994)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mr. Magoo", "SH03178232", "Mr. Magoo (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mr. Magoo", "SH03178660", "Mr. Magoo (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Mr. Magoo", "SH03194432", "Mr. Magoo (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Name That Tune", "SH03689444", "Name That Tune (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Name That Tune", "SH02739465", "Name That Tune (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nancy Drew", "SH03231189", "Nancy Drew (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nashville", "SH01568336", "Nashville (2018)"));
            // All five New Amsterdam identifiers map to "New Amsterdam (2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("New Amsterdam", "SH02969449", "New Amsterdam (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("New Amsterdam", "SH03010137", "New Amsterdam (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("New Amsterdam", "SH03121271", "New Amsterdam (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("New Amsterdam", "SH03183599", "New Amsterdam (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("New Amsterdam", "SH03280639", "New Amsterdam (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Newsroom", "SH01551950", "The Newsroom (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Newsroom", "SH02597366", "The Newsroom (2013)"));
            // "NeXt" keeps its mixed case in Item3. CheckName still matches records with other
            // capitalisations because the name test ignores case.
            duplicateShowNames.Add(new Tuple<string, string, string>("NeXt", "SH03228559", "NeXt (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("NeXt", "SH02481328", "NeXt (2016)"));
            // The three The Night Shift identifiers all yield "(2017)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Night Shift", "SH01738866", "The Night Shift (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Night Shift", "SH01899428", "The Night Shift (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Night Shift", "SH01996666", "The Night Shift (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Night Stalker", "SH00753776", "Night Stalker (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nightcap", "SH02484261", "Nightcap (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nightingales", "SH02797676", "Nightingales (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nurses", "SH03097403", "Nurses (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Nurses", "SH03809249", "Nurses (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Odd Couple", "SH01922417", "The Odd Couple (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Odd Couple", "SH00003177", "The Odd Couple (1975)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Odyssey", "SH01535108", "The Odyssey (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Off the Air", "SH01413541", "Off the Air (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Off the Air", "SH01420295", "Off the Air (2021)"));
            // The Office has four distinct identifiers and four distinct replacements.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Office", "SH00726133", "The Office (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Office", "SH01092767", "The Office (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Office", "SH00924089", "The Office (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Office", "SH00453168", "The Office (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("One Day at a Time", "SH00003221", "One Day at a Time (1984)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("One Day at a Time", "SH01354556", "One Day at a Time (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("One Day at a Time", "SH00868960", "One Day at a Time (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Out of the Blue", "SH01917212", "Out of the Blue (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Out of the Blue", "SH00580317", "Out of the Blue (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Out of This World", "SH03779320", "Out of This World (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Out of This World", "SH00003264", "Out of This World (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Outcasts", "SH00003266", "The Outcasts (1968)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Outcasts", "SH01416925", "Outcasts (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Outer Limits", "SH00134071", "The Outer Limits (2001)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Outer Limits", "SH00003283", "The Outer Limits (1965)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Outsider", "SH03344016", "The Outsider (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Outsiders", "SH02311461", "Outsiders (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Paradise", "SH01790190", "The Paradise (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Paradise Hotel", "SH03140837", "Paradise Hotel (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Parenthood", "SH01154163", "Parenthood (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Partners", "SH01929732", "Partners (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Partners in Crime", "SH02274566", "Partners in Crime (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Partners in Crime", "SH01995682", "Partners in Crime (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Partners in Crime", "SH01428886", "Partners in Crime (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Party of Five", "SH03367420", "Party of Five (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Party of Five", "SH00114363", "Party of Five (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Perry Mason", "SH03493419", "Perry Mason (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Perry Mason", "SH00003343", "Perry Mason (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Pitch", "SH01539880", "The Pitch (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Pitch", "SH02431558", "Pitch (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Player", "SH02183795", "The Player (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Poldark", "SH02216612", "Poldark (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Poldark", "SH02815597", "Poldark (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Poldark", "SH00003399", "Poldark (1977)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Police Surgeon", "SH02151215", "Police Surgeon (1974)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Porridge", "SH00326148", "Porridge (1977)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Powerpuff Girls", "SH02378904", "The Powerpuff Girls (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Powerpuff Girls", "SH00158244", "The Powerpuff Girls (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Powers", "SH02135927", "Powers (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Practice", "SH00211446", "The Practice (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Prey", "SH02239465", "Prey (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Prey", "SH01443281", "Prey (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Prey", "SH01577067", "Prey (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Prey", "SH00151001", "Prey (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Prisoner", "SH01194650", "The Prisoner (2009)"));
            // "The Professionals" and "Professionals" are different names. The two keys in each
            // form keep their own spelling in the new title.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Professionals", "SH00882249", "The Professionals (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Professionals", "SH02194010", "The Professionals (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Professionals", "SH03867090", "Professionals (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Professionals", "SH03191969", "Professionals (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Profit", "SH01752974", "The Profit (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Proof", "SH03850615", "Proof (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Proof", "SH01923411", "Proof (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Protectors", "SH00025073", "The Protectors (1978)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Psychic Kids", "SH03271033", "Psychic Kids (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Public Morals", "SH01922716", "Public Morals (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Punk'd", "SH02246644", "Punk'd (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Punk'd", "SH00568827", "Punk'd (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Punky Brewster", "SH03423058", "Punky Brewster (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Pure", "SH02558069", "Pure (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Pursuit of Happiness", "SH00406902", "The Pursuit of Happiness (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Pursuit of Happiness", "SH00513607", "The Pursuit of Happiness (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Queer Eye", "SH02878540", "Queer Eye (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Quest", "SH01739646", "The Quest (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Quest", "SH00818520", "The Quest (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Raised by Wolves", "SH01419841", "Raised by Wolves (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Raised by Wolves", "SH01683688", "Raised by Wolves (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Rebel", "SH00004380", "The Rebel (1961)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rebel", "SH03645402", "Rebel (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rebel", "SH02618203", "Rebel (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Reckless", "SH01739930", "Reckless (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rescue Me", "SH00669353", "Rescue Me (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rescue Me", "SH00749383", "Rescue Me (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rescue Me", "SH00924093", "Rescue Me (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Restaurant", "SH02107465", "The Restaurant (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Restaurant", "SH01789916", "The Restaurant (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Revolution", "SH02413747", "Revolution (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Revolution", "SH01567902", "Revolution (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Revolution", "SH01156629", "Revolution (2009)"));
            // Names ending in punctuation, such as "Ripley's Believe It or Not!", keep that
            // punctuation before the appended suffix in Item3.
            duplicateShowNames.Add(new Tuple<string, string, string>("Ripley's Believe It or Not!", "SH03215593", "Ripley's Believe It or Not! (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ripley's Believe It or Not!", "SH00302134", "Ripley's Believe It or Not! (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ripley's Believe It or Not!", "SH00401026", "Ripley's Believe It or Not! (1999)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ripley's Believe It or Not!", "SH00458883", "Ripley's Believe It or Not! (1982)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Robin Hood", "SH03329722", "Robin Hood (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Robin Hood", "SH00899947", "Robin Hood (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Robin Hood", "SH02747776", "Robin Hood (1990)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Roots", "SH02367799", "Roots (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Roots", "SH01432666", "Roots (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Roots", "SH00017762", "Roots (1977)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Route 66", "SH00003675", "Route 66 (1964)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Ruby", "SH01097363", "Ruby (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rugrats", "SH03859061", "Rugrats (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rugrats", "SH00019781", "Rugrats (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rush", "SH01913771", "Rush (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Rush", "SH01322581", "Rush (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Saints & Sinners", "SH02365686", "Saints & Sinners (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sanctuary", "SH02397353", "Sanctuary (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sanctuary", "SH01085421", "Sanctuary (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sanctuary", "SH00180419", "Sanctuary (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Satisfaction", "SH01913767", "Satisfaction (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Saved by the Bell", "SH03423060", "Saved by the Bell (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Saved by the Bell", "SH00018657", "Saved by the Bell (1993)"));
            // The first three Scarlet Pimpernel keys share "(2021)", and the last one has its own
            // suffix.
            duplicateShowNames.Add(new Tuple<string, string, string>("Scarlet Pimpernel", "SH03933243", "Scarlet Pimpernel (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Scarlet Pimpernel", "SH03971975", "Scarlet Pimpernel (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Scarlet Pimpernel", "SH03989992", "Scarlet Pimpernel (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Scarlet Pimpernel", "SH01935726", "Scarlet Pimpernel (1973)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Scream Queens", "SH02034159", "Scream Queens (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Scream Queens", "SH01091183", "Scream Queens (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sea Hunt", "SH00003740", "Sea Hunt (1958)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Chance", "SH02183850", "Second Chance (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Chance", "SH02231230", "Second Chance (2015)"));
            // Second Verdict's six identifiers give two pairs of shared replacements ("(2013)" and
            // "(2021)") plus two unique ones.
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH01059109", "Second Verdict (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH01921823", "Second Verdict (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH01933580", "Second Verdict (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH01347868", "Second Verdict (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH02021907", "Second Verdict (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Second Verdict", "SH00634967", "Second Verdict (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Shane", "SH00003804", "Shane (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sherlock Holmes", "SH00691337", "Sherlock Holmes (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sherlock Holmes", "SH03048008", "Sherlock Holmes (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sherlock Holmes", "SH01952646", "Sherlock Holmes (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sherlock Holmes", "SH02460996", "Sherlock Holmes (1955)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Simple Life", "SH00591315", "The Simple Life (2004)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sirens", "SH01569885", "Sirens (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sisters", "SH01059111", "Sisters (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sisters", "SH01071363", "Sisters (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Sisters", "SH01349899", "Sisters (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Skippy", "SH01870395", "Skippy (2015)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Skippy", "SH01798342", "Skippy (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Snoops", "SH00080361", "Snoops (1994)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Soul Man", "SH01523784", "The Soul Man (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Soulmates", "SH03593594", "Soulmates (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("South Beach", "SH00811474", "South Beach (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Speed Racer", "SH00052533", "Speed Racer (1968)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Spider-Man", "SH00594767", "Spider-Man (2003)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Spider-Man", "SH00116073", "Spider-Man (1998)"));
            // A colon inside a name, as in "Star Wars: The Clone Wars", is only ordinary text to
            // both the string comparison and the parameterised UPDATE.
            duplicateShowNames.Add(new Tuple<string, string, string>("Star Wars: The Clone Wars", "SH01087361", "Star Wars: The Clone Wars (2014)"));
            // The first three State of the Union keys share "(2017)", and the last two share
            // "(2011)".
            duplicateShowNames.Add(new Tuple<string, string, string>("State of the Union", "SH02691649", "State of the Union (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("State of the Union", "SH02692711", "State of the Union (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("State of the Union", "SH02884913", "State of the Union (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("State of the Union", "SH01401866", "State of the Union (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("State of the Union", "SH01642778", "State of the Union (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Stingray", "SH01781541", "Stingray (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Stingray", "SH00003998", "Stingray (1987)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Street", "SH01928288", "The Street (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supermarket Sweep", "SH03416733", "Supermarket Sweep (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supermarket Sweep", "SH03602598", "Supermarket Sweep (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supermarket Sweep", "SH02893551", "Supermarket Sweep (2000)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supermarket Sweep", "SH00019913", "Supermarket Sweep (1994)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supernatural", "SH00754231", "Supernatural (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Supernatural", "SH00917482", "Supernatural (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Surviving Disaster", "SH01172802", "Surviving Disaster (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Surviving Disaster", "SH00367078", "Surviving Disaster (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Surviving Disaster", "SH01579814", "Surviving Disaster (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Survivors", "SH01186494", "Survivors (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Survivors", "SH01744384", "Survivors (2009)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Suspense", "SH01718355", "Suspense (1950)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Swamp Thing", "SH03197166", "Swamp Thing (2019)"));
            // Full stops are part of the name "S.W.A.T." and must be present in the record's name.
            // A record named "SWAT" under these keys would not match.
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH02696547", "S.W.A.T. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH02759024", "S.W.A.T. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH02928932", "S.W.A.T. (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH02876120", "S.W.A.T. (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH03077999", "S.W.A.T. (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("S.W.A.T.", "SH00003691", "S.W.A.T. (1975)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Switch", "SH01853076", "Switch (2012)"));
            // The first three Taboo identifiers give "Taboo (2017)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Taboo", "SH02557625", "Taboo (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Taboo", "SH02557647", "Taboo (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Taboo", "SH02670313", "Taboo (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Taboo", "SH00566640", "Taboo (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Taken", "SH02491821", "Taken (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Taken", "SH02431440", "Taken (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tales of the City", "SH00211896", "Tales of the City (1993)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Talking Heads", "SH03607483", "Talking Heads (1988)"));
            // The first two Tarzan keys both give "Tarzan (1998)". The remaining four are
            // distinct.
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH00004115", "Tarzan (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH00252034", "Tarzan (1998)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH02325517", "Tarzan (1966)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH02336675", "Tarzan (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH02923570", "Tarzan (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tarzan", "SH02798102", "Tarzan (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("A Teacher", "SH03561059", "A Teacher (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("A Teacher", "SH03961291", "A Teacher (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teachers", "SH02290430", "Teachers (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teachers", "SH02884631", "Teachers (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teachers", "SH02339290", "Teachers (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teen Wolf", "SH01407619", "Teen Wolf (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teen Wolf", "SH01422003", "Teen Wolf (2011)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teen Wolf", "SH00004139", "Teen Wolf (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teenage Mutant Ninja Turtles", "SH01589323", "Teenage Mutant Ninja Turtles (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teenage Mutant Ninja Turtles", "SH02673836", "Teenage Mutant Ninja Turtles (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teenage Mutant Ninja Turtles", "SH00527984", "Teenage Mutant Ninja Turtles (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Teenage Mutant Ninja Turtles", "SH00004140", "Teenage Mutant Ninja Turtles (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Temptation Island", "SH03102819", "Temptation Island (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("This Life", "SH00193720", "This Life (1996)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("This Life", "SH01860662", "This Life (2014)"));
            // A single-character name such as "3" must equal the whole record name. It does not
            // match titles that merely begin with 3.
            duplicateShowNames.Add(new Tuple<string, string, string>("3", "SH01534513", "3 (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Thriller", "SH03075569", "Thriller (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Thriller", "SH03326327", "Thriller (1974)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Thriller", "SH00018909", "Thriller (1961)"));
            // "ThunderCats" and "Thundercats" share the same two identifiers. As with the
            // HeartBeat pair, the later "Thundercats" tuples win in the dictionary, while the list
            // keeps all four for the database pass.
            duplicateShowNames.Add(new Tuple<string, string, string>("ThunderCats", "SH01434857", "ThunderCats (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("ThunderCats", "SH00159424", "ThunderCats (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Thundercats", "SH01434857", "Thundercats (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Thundercats", "SH00159424", "Thundercats (1986)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tick", "SH02488547", "The Tick (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tick", "SH00446612", "The Tick (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tick", "SH00095402", "The Tick (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Titans", "SH03046677", "Titans (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Titans", "SH01877962", "Titans (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("To Tell the Truth", "SH02230063", "To Tell the Truth (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("To Tell the Truth", "SH03086192", "To Tell the Truth (1969)"));
            // The Tom and Jerry Show's two middle keys share "(2019)".
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tom and Jerry Show", "SH03732686", "The Tom and Jerry Show (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tom and Jerry Show", "SH01860248", "The Tom and Jerry Show (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tom and Jerry Show", "SH01897795", "The Tom and Jerry Show (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tom and Jerry Show", "SH02023257", "The Tom and Jerry Show (1975)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tomorrow People", "SH00335172", "The Tomorrow People (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tomorrow People", "SH02046643", "The Tomorrow People (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tomorrow People", "SH01341210", "The Tomorrow People (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tomorrow People", "SH01398328", "The Tomorrow People (1991)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Triangle", "SH00790802", "The Triangle (2005)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Tribe", "SH00332913", "The Tribe (2002)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Tribe", "SH00919172", "Tribe (2007)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Trust", "SH02669152", "Trust (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Trust Me", "SH02775505", "Trust Me (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Truth Be Told", "SH03787245", "Truth Be Told (2021)"));
            // The Twilight Zone's four identifiers each get a distinct suffix.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Twilight Zone", "SH03066091", "The Twilight Zone (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Twilight Zone", "SH00018996", "The Twilight Zone (1989)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Twilight Zone", "SH01871988", "The Twilight Zone (1985)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Twilight Zone", "SH00019110", "The Twilight Zone (1964)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Uncle Buck", "SH02184686", "Uncle Buck (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Under One Roof", "SH00497484", "Under One Roof (2002)"));
            // The first two Undercover keys share "(2016)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Undercover", "SH02225022", "Undercover (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Undercover", "SH02408336", "Undercover (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Undercover", "SH01158460", "Undercover (2020)"));
            // The first two Unsolved Mysteries keys both give "(2010)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Unsolved Mysteries", "SH01084404", "Unsolved Mysteries (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Unsolved Mysteries", "SH03715571", "Unsolved Mysteries (2010)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Unsolved Mysteries", "SH00004630", "Unsolved Mysteries (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Untouchables", "SH00004403", "The Untouchables (1960)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Van der Valk", "SH00065922", "Van der Valk (1972)"));
            // The "$" in "Vega$" is an ordinary character in the string comparison. In the UPDATE
            // it travels as a parameter value rather than as SQL text.
            duplicateShowNames.Add(new Tuple<string, string, string>("Vega$", "SH00004648", "Vega$ (1981)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Vice", "SH01569793", "Vice (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Vice", "SH01772321", "Vice (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Wanted", "SH01568805", "Wanted (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("War of the Worlds", "SH03377608", "War of the Worlds (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("War of the Worlds", "SH03213088", "War of the Worlds (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Watership Down", "SH00476707", "Watership Down (2013)"));
            // The first two Whistler keys share "(2021)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Whistler", "SH03736258", "Whistler (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whistler", "SH01280738", "Whistler (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whistler", "SH01129449", "Whistler (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whodunnit?", "SH01691320", "Whodunnit? (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whodunnit?", "SH01704010", "Whodunnit? (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whodunnit?", "SH00273673", "Whodunnit? (2006)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Whodunnit?", "SH00004778", "Whodunnit? (1998)"));
            // Wife Swap lists its identifiers out of suffix order, which affects nothing because
            // each key is looked up on its own.
            duplicateShowNames.Add(new Tuple<string, string, string>("Wife Swap", "SH03182757", "Wife Swap (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Wife Swap", "SH00664320", "Wife Swap (2013)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Wife Swap", "SH01416746", "Wife Swap (2014)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Will", "SH02675756", "Will (2017)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Wings", "SH00018834", "Wings (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("WKRP in Cincinnati", "SH00004827", "WKRP in Cincinnati (1979)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Wonderland", "SH02507590", "Wonderland (2016)"));
            // The Worst Witch has many identifiers that fold into fewer suffixes; "(2019)" and
            // "(2016)" each appear twice.
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02585885", "The Worst Witch (2020)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02742761", "The Worst Witch (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02743501", "The Worst Witch (2019)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02600831", "The Worst Witch (2021)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02753791", "The Worst Witch (2018)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02430749", "The Worst Witch (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02430750", "The Worst Witch (2016)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH01492894", "The Worst Witch (2012)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("The Worst Witch", "SH02422096", "The Worst Witch (2011)"));
            // Zorro ends the table with two pairs of shared replacements, "(1997)" and "(1957)".
            duplicateShowNames.Add(new Tuple<string, string, string>("Zorro", "SH00232811", "Zorro (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Zorro", "SH00316170", "Zorro (1997)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Zorro", "SH02911309", "Zorro (1992)"));
            duplicateShowNames.Add(new Tuple<string, string, string>("Zorro", "SH00019111", "Zorro (1957)"));
            // Last tuple added. Only after this line does LoadDuplicates build the identifier
            // lookup from the completed list.
            duplicateShowNames.Add(new Tuple<string, string, string>("Zorro", "SH00254829", "Zorro (1957)"));

            // Builds tuppleLookup from the list in order. Indexer assignment is used instead of
            // Add, so a repeated Item2 (the HeartBeat and ThunderCats pairs) replaces the earlier
            // tuple rather than throwing ArgumentException. That is why the later spelling is the
            // one CheckName applies.
            foreach (Tuple<string, string, string> name in duplicateShowNames)
            {
                // The value stored is the same tuple object held by the list, so both structures
                // describe one table.
                tuppleLookup[name.Item2] = name;
            }
        }

        /// <summary>
        /// Renames one recording in memory if its parsed event identifier points at a table entry
        /// and its current name equals that entry's broadcast title. The method returns nothing and
        /// changes only recording.Name. Once a name has been replaced by its Item3 form it no
        /// longer equals Item1, so calling this again on the same recording leaves it unchanged.
        /// </summary>
        public static void CheckName(NorveRix.ScheduledRecording recording)
        {
            // Parses the cached event text into an EPGEvent. The checks that follow handle a null
            // result and a null UniqueID, and in either case the recording is left as it is.
            NorveRix.EPGEvent evt = NorveRix.EPGEvent.Parse(recording.CachedEventDetails);
            // Accepts only identifiers exactly 14 characters long that start with "EP" or "SH".
            // This guarantees Substring(2, 8) below has enough characters and never throws.
            // Shorter, longer or differently prefixed identifiers skip the rest of the method
            // without loading the table.
            if (evt != null && evt.UniqueID != null && evt.UniqueID.Length == 14 && (evt.UniqueID.StartsWith("EP") || evt.UniqueID.StartsWith("SH")))
            {
                // Loads the table lazily. This happens only once an event passes the identifier
                // checks, so calls that fail the guard never pay for building the table.
                if (duplicateShowNames == null) LoadDuplicates();

                // Keeps characters 2 through 9 of the 14-character identifier and always puts "SH"
                // in front, whatever the original prefix was. Example: "EP038712620005" becomes
                // "SH" + "03871262" = "SH03871262", and "SH038712620000" gives the same key. The
                // last four characters play no part in the match.
                string showID = "SH" + evt.UniqueID.Substring(2, 8);
                if (tuppleLookup.ContainsKey(showID)) // its quick to check if the showid matches a known duplicate
                {
                    // Safe to index directly because ContainsKey has just confirmed the key
                    // exists. For keys with two tuples this returns the later-added tuple.
                    Tuple<string, string, string> showDetails = tuppleLookup[showID];
                    // If recording.Name is null, this instance call throws NullReferenceException.
                    // That can only happen once an identifier has already matched.
                    if (recording.Name.Equals(showDetails.Item1, StringComparison.CurrentCultureIgnoreCase)) // check names identical
                    {
                        // newTitle, oldTitle and showIdentifier are copies taken only to build the
                        // debug message. The assignment below reads Item3 directly.
                        string newTitle = showDetails.Item3;

                        string oldTitle = showDetails.Item1;
                        string showIdentifier = showDetails.Item2;

                        // Logs the table's Item1 as the old title, not the recording's actual
                        // name. When only the case differed, the logged text can differ from what
                        // the recording held.
                        NorveRix.Logger.Debug("Updated '" + oldTitle + "' to '" + newTitle + "' [" + showIdentifier + "]");
                        // Overwrites the name with the suffixed title. The caller's recording
                        // object is changed in place.
                        recording.Name = showDetails.Item3;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites titles in the EPG_EVENT table for every tuple in the list, inside a single
        /// transaction, and logs how long the whole pass took. Unlike CheckName it iterates the
        /// list rather than the dictionary. Tuples that share an identifier therefore each get
        /// their own UPDATE, and rows already carrying the new title are not matched by the
        /// old-title filter, so repeat runs change nothing further.
        /// </summary>
        public static void CorrectDuplicationShowNames()
        {
            // Captured before loading and before the database work, so the logged duration
            // includes the first-time table build.
            DateTime startTime = DateTime.Now;

            // The loop below reads duplicateShowNames directly, so the table must be loaded before
            // the command runs.
            if (duplicateShowNames == null) LoadDuplicates();

            // The connection and the transaction are obtained outside the try block. A failure in
            // GetConnection or BeginTransaction propagates to the caller, and no rollback or
            // timing message is logged.
            NorveRix.DatabaseHelper databaseHelper = NorveRix.DatabaseHelper.GetInstance();
            var connection = databaseHelper.GetConnection();
            var transaction = connection.BeginTransaction();
            try
            {
                // A single UPDATE statement, despite the variable name, reused for every tuple.
                // substr(unique_id, 3, 8) takes eight characters starting at the 1-based third
                // position, which is the same span as Substring(2, 8) in CheckName. Example: a row
                // whose unique_id is "EP038712620005" yields "03871262", which matches the tuple
                // whose Item2 is "SH03871262". Unlike CheckName, the statement does not test the
                // prefix or the length of unique_id.
                DbCommand deleteCommand = databaseHelper.CreateCommand(connection, "update EPG_EVENT set title = @newTitle where title = @oldTitle and substr(unique_id, 3, 8) = @showIdentifier");
                // Parameters are later addressed by index: 0 is @newTitle, 1 is @oldTitle, 2 is
                // @showIdentifier. Reordering these Add calls would bind values to the wrong
                // placeholders.
                deleteCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@newTitle", System.Data.DbType.String));
                deleteCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@oldTitle", System.Data.DbType.String));
                deleteCommand.Parameters.Add(databaseHelper.GetDatabaseParameter("@showIdentifier", System.Data.DbType.String));
                // Binding the command to the transaction puts every UPDATE in the loop into one
                // unit, committed or rolled back together.
                deleteCommand.Transaction = transaction;
                // Iterates the list in declaration order, so shared-identifier pairs such as
                // HeartBeat and Heartbeat each run their own UPDATE, each filtered by its own old
                // title.
                foreach (Tuple<string, string, string> name in duplicateShowNames)
                {
                    string newTitle = name.Item3;
                    string oldTitle = name.Item1;
                    string showIdentifier = name.Item2;

                    deleteCommand.Parameters[0].Value = newTitle;
                    deleteCommand.Parameters[0].DbType = System.Data.DbType.String;
                    deleteCommand.Parameters[1].Value = oldTitle;
                    deleteCommand.Parameters[1].DbType = System.Data.DbType.String;
                    // Drops the leading two characters of the key, the "SH" in the entries shown,
                    // leaving the eight characters substr extracts on the SQL side. For example,
                    // "SH03871262" becomes "03871262".
                    deleteCommand.Parameters[2].Value = showIdentifier.Substring(2);
                    deleteCommand.Parameters[2].DbType = System.Data.DbType.String;

                    // ExecuteNonQuery returns the number of rows the UPDATE changed for this
                    // tuple. Zero means no row had that title together with that identifier span.
                    int recordCount = deleteCommand.ExecuteNonQuery();
                    // Only tuples that changed at least one row are logged, so a repeat run that
                    // finds nothing to rename produces no per-title messages.
                    if (recordCount > 0)
                    {
                        NorveRix.Logger.Debug("Updated '" + oldTitle + "' to '" + newTitle + "' [" + showIdentifier + "]");
                    }
                }
                // Commits every tuple's changes at once. The connection is then handed back
                // through FreeConnection only on this success path.
                transaction.Commit();
                databaseHelper.FreeConnection(connection);
            }
            catch (Exception ex)
            {
                // Any exception from building the command, running an UPDATE or committing lands
                // here. It is logged, the transaction is rolled back, and the connection is closed
                // directly instead of being returned through FreeConnection.
                NorveRix.Logger.Error(ex.ToString());
                transaction.Rollback();
                connection.Close();
            }

            // Reached on both the success and failure paths, so a duration is logged even after a
            // rollback.
            TimeSpan taken = DateTime.Now - startTime;
            NorveRix.Logger.Debug("Took " + taken.TotalMilliseconds.ToString() + "ms to update duplicates");
        }
    }
}
