/*
 * Holds the header texts of the protein group report as public string constants, plus one
 * localized description. ProteinIdsDesc is recomputed from TwoLettName, inherited from Loc, on
 * every read, and nothing is cached. Most headers are plain strings. A few come as a base form
 * with suffixed variants (" L", " M", " H"). One comes as two pieces meant to enclose other text.
 */
using BaseLibS.Util;

namespace MsLib.Output {
    /// <summary>
    /// Column names of protein report table
    /// </summary>
    public class ProteinGroupsCol : Loc {
        /// <summary>
        /// The fields in this class are const, so C# copies their values into each compiled caller.
        /// Changing one only reaches callers in other assemblies once those are rebuilt.
        /// </summary>
        public const string proteinIds = "Protein IDs";
        /// <summary>
        /// Matches TwoLettName against two-letter language codes and returns that translation of
        /// the English text. Any code without a case, including "en" and a null value, falls to the
        /// English default. For example, "de" yields the German sentence and "xx" yields the
        /// English one.
        /// </summary>
        public static string ProteinIdsDesc {
            get {
                switch (TwoLettName) {
                    case "ar": return "معرفات البروتينات الموجودة في مجموعة البروتين. يتم فرزها حسب عدد الببتيدات المحددة بترتيب تنازلي.";
                    case "bg": return "Идентификатори на протеини, съдържащи се в протеиновата група. Те се сортират по брой на идентифицираните пептиди в низходящ ред.";
                    case "zh": return "蛋白质组中含有的蛋白质的标识符。 它们按鉴定的肽的数量按降序排序。";
                    case "cs": return "Identifikátory proteinů obsažených ve skupině proteinů. Jsou seřazeny podle počtu identifikovaných peptidů v sestupném pořadí.";
                    case "da": return "Identifikatorer af proteiner indeholdt i proteingruppen. De sorteres efter antal identificerede peptider i faldende rækkefølge.";
                    case "nl": return "Identifiers van eiwitten in de eiwitgroep. Ze worden gesorteerd op aantal geïdentificeerde peptiden in aflopende volgorde.";
                    case "et": return "Valgu rühmas sisalduvate valkude identifikaatorid. Need sorteeritakse kindlaksmääratud peptiidide arvu järgi kahanevas järjekorras.";
                    case "fi": return "Proteiiniryhmän sisältämien proteiinien tunnisteet. Ne lajitellaan tunnistettujen peptidien lukumäärän mukaan laskevassa järjestyksessä.";
                    case "fr": return "Identifiants des protéines contenues dans le groupe de protéines. Ils sont triés par nombre de peptides identifiés par ordre décroissant.";
                    case "de": return "Identifikatoren von Proteinen, die in der Proteingruppe enthalten sind. Sie werden nach Anzahl der identifizierten Peptide in absteigender Reihenfolge sortiert.";
                    case "el": return "Προσδιοριστές πρωτεϊνών που περιέχονται στην ομάδα πρωτεϊνών. Ταξινομούνται ανά αριθμό ταυτοποιημένων πεπτιδίων σε φθίνουσα σειρά.";
                    case "he": return "מזהים של חלבונים הכלולים בקבוצה חלבון. הם ממוינים לפי מספר פפטידים מזוהים בסדר יורד.";
                    case "hi": return "प्रोटीन समूह में निहित प्रोटीन की पहचानकर्ता। वे अवरोही क्रम में पहचाने गए पेप्टाइड्स की संख्या के अनुसार क्रमबद्ध हैं।";
                    case "it": return "Identificatori di proteine contenute nel gruppo proteico. Sono ordinati per numero di peptidi identificati in ordine decrescente.";
                    case "ja": return "タンパク質グループに含まれるタンパク質の識別子。 それらは同定されたペプチドの数によって降順に分類されている。";
                    case "ko": return "단백질 그룹에 포함 된 단백질의 식별자. 그들은 식별 된 펩타이드의 수에 따라 내림차순으로 정렬됩니다.";
                    case "lv": return "Olbaltumvielu grupu identifikatori. Tie ir sakārtoti pēc identificēto peptīdu skaita dilstošā secībā.";
                    case "lt": return "Baltymų, esančių baltymų grupėje, identifikatoriai. Jie surūšiuoti pagal identifikuotų peptidų skaičių mažėjančia tvarka.";
                    case "no": return "Identifikatorer av proteiner som finnes i proteingruppen. De er sortert etter antall identifiserte peptider i synkende rekkefølge.";
                    case "fa": return "شناسایی پروتئین موجود در گروه پروتئین. آنها بر اساس تعداد پپتیدهای شناخته شده به ترتیب نزولی طبقه بندی می شوند.";
                    case "pl": return "Identyfikatory białek zawartych w grupie białkowej. Są one sortowane według liczby zidentyfikowanych peptydów w kolejności malejącej.";
                    case "pt": return "Identificadores de proteínas contidas no grupo de proteínas. Eles são classificados pelo número de peptídeos identificados em ordem decrescente.";
                    case "ro": return "Identificatori ai proteinelor conținute în grupul proteic. Acestea sunt sortate după numărul de peptide identificate în ordine descrescătoare.";
                    case "ru": return "Идентификаторы белков, содержащихся в группе белков. Они отсортированы по количеству идентифицированных пептидов в порядке убывания.";
                    case "es": return "Identificadores de proteínas contenidas en el grupo de proteínas. Se clasifican por número de péptidos identificados en orden descendente.";
                    case "sv": return "Identifierare av proteiner som ingår i proteinkoncernen. De sorteras efter antal identifierade peptider i fallande ordning.";
                    case "ta": return "புரதக் குழுவில் அடங்கிய புரதங்களின் அடையாளம். இறங்கு வரிசையில் அடையாளம் கொண்ட பெப்டைட்களின் எண்ணிக்கையால் அவை வரிசைப்படுத்தப்படுகின்றன.";
                    case "tr": return "Protein grubunda bulunan proteinlerin tanımlayıcıları. Bunlar azalan düzende tanımlanmış peptit sayısına göre sıralanır.";
                    // Adding a language means adding a new case above. When this English sentence
                    // changes, every translated case has to be updated to match.
                    default: return "Identifiers of proteins contained in the protein group. They are sorted by number of identified peptides in descending order."; // en
                }
            }
        }

        /// <summary>
        /// This is a separate header from proteinIds, with different text, and only proteinIds has
        /// a localized description here.
        /// </summary>
        public const string majorProteinIds = "Majority protein IDs";

        public const string peptideCntAll = "Peptide counts (all)";
        public const string peptideCntRazorUnique = "Peptide counts (razor+unique)";
        public const string peptideCntUnique = "Peptide counts (unique)";
        public const string proteinNames = "Protein names";
        public const string geneNames = "Gene names";
        public const string fastaHeaders = "Fasta headers";
        public const string numberofProteins = "Number of proteins";
        public const string peptides = "Peptides";
        public const string razorUniquePeptides = "Razor + unique peptides";
        public const string uniquePeptides = "Unique peptides";
        /// <summary>
        /// This is the full coverage header. Its text is sequenceCoveragePart1 plus
        /// sequenceCoveragePart2 with one of the two spaces dropped, so joining the parts directly
        /// gives a double space, not this value.
        /// </summary>
        public const string sequenceCoverage = "Sequence coverage [%]";
        /// <summary>
        /// The two parts build a coverage header around inserted text: for a text T, Part1 + T +
        /// Part2 gives "Sequence coverage T [%]".
        /// </summary>
        public const string sequenceCoveragePart1 = "Sequence coverage ";
        public const string sequenceCoveragePart2 = " [%]";
        public const string uniqueRazorSequenceCoverage = "Unique + razor sequence coverage [%]";
        public const string uniqueSequenceCoverage = "Unique sequence coverage [%]";
        public const string molWeight = "Mol. weight [kDa]";
        public const string sequenceLength = "Sequence length";
        public const string sequenceLengths = "Sequence lengths";
        public const string qValue = "Q-value";
        public const string score = "Score";
        public const string msmsCnt = "MS/MS count";
        public const string onlyIdentBySite = "Only identified by site";
        public const string reverse = "Reverse";
        public const string potContaminant = "Potential contaminant";
        /// <summary>
        /// Unlike the other headers, this one is all lowercase. C# string comparisons are
        /// case-sensitive by default, so "ID" would not match it.
        /// </summary>
        public const string id = "id";
        public const string peptideIds = "Peptide IDs";
        public const string peptideIsRazor = "Peptide is razor";
        public const string modPeptideIds = "Mod. peptide IDs";
        public const string evidenceIds = "Evidence IDs";
        public const string msmsIds = "MS/MS IDs";
        public const string bestMsms = "Best MS/MS";
        public const string mutatedPeptideCnt = "Mutated peptide count";
        public const string mutatedNames = "Mutation names";
        public const string fractionAvg = "Fraction average";
        public const string fraction = "Fraction";
        public const string identType = "Identification type";
        /// <summary>
        /// This header starts with a lowercase letter, unlike most headers here, and sitePositions
        /// does too.
        /// </summary>
        public const string siteIds = "site IDs";
        public const string sitePositions = "site positions";
        public const string avalon = "AVALON";
        public const string neucode = "Neucode";
        /// <summary>
        /// This is a base header followed by three variants that only append " L", " M" or " H".
        /// The iBaq, top3 and intensity groups follow the same pattern, so a new suffix has to be
        /// added to each group.
        /// </summary>
        public const string lfqIntensity = "LFQ intensity";
        public const string lfqIntensityL = "LFQ intensity L";
        public const string lfqIntensityM = "LFQ intensity M";
        public const string lfqIntensityH = "LFQ intensity H";
        public const string iBaq = "iBAQ";
        /// <summary>
        /// Despite sitting among the suffixed variants, "iBAQ peptides" is a header of its own, not
        /// a suffix form.
        /// </summary>
        public const string iBaqPeptides = "iBAQ peptides";
        public const string iBaqL = "iBAQ L";
        public const string iBaqM = "iBAQ M";
        public const string iBaqH = "iBAQ H";
        /// <summary>
        /// The field names say 3, but the header text is "TopN" for the base and for each suffixed
        /// form. Code that reads the table by header text must use "TopN".
        /// </summary>
        public const string top3 = "TopN";
        public const string top3L = "TopN L";
        public const string top3M = "TopN M";
        public const string top3H = "TopN H";
        public const string intensity = "Intensity";
        public const string intensityL = "Intensity L";
        public const string intensityM = "Intensity M";
        public const string intensityH = "Intensity H";
    }
}
