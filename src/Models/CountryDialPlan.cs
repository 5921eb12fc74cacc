/*
 * Holds a built-in text table of country or network names paired with international dialing codes.
 * The table is turned into a static array of "Name|+code" entries once, and both public members
 * read from that array. Countries gives every name sorted alphabetically. CodeFor looks up one
 * name, ignoring case, and returns its code, or an empty string when the name is not found.
 * Nothing is mutated after type initialization, so the members can be called in any order.
 */
using System.Linq;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Indicatifs téléphoniques par pays (format international « + code », plan de numérotation
/// UIT E.164). Embarqué dans le code pour rester autonome et indépendant de
/// quelque liste culturelle que ce soit. Chaque ligne : « Pays|plus_préfixe ».
/// Source : plan de numérotation E.164 (indicatifs de pays).
/// </summary>
public static class CountryDialPlan
{
    // Ligne de table d'indicatifs (UIT E.164) — une par pays ou réseau.
    private const string Data =
"Afghanistan|+93\n" +
"Albania|+355\n" +
"Algeria|+213\n" +
"American Samoa|+1 684\n" +
"Andorra|+376\n" +
"Angola|+244\n" +
"Anguilla|+1 264\n" +
"Antigua and Barbuda|+1 268\n" +
"Argentina|+54\n" +
"Armenia|+374\n" +
"Aruba|+297\n" +
"Ascension|+247\n" +
"Australia|+61\n" +
"Austria|+43\n" +
"Azerbaijan|+994\n" +
"Bahamas|+1 242\n" +
"Bahrain|+973\n" +
"Bangladesh|+880\n" +
"Barbados|+1 246\n" +
"Belarus|+375\n" +
"Belgium|+32\n" +
"Belize|+501\n" +
"Benin|+229\n" +
"Bermuda|+1 441\n" +
"Bhutan|+975\n" +
"Bolivia (Plurinational State of)|+591\n" +
"Bonaire, Sint Eustatius and Saba|+599\n" +
"Bosnia and Herzegovina|+387\n" +
"Botswana|+267\n" +
"Brazil|+55\n" +
"British Virgin Islands|+1 284\n" +
"Brunei Darussalam|+673\n" +
"Bulgaria|+359\n" +
"Burkina Faso|+226\n" +
"Burundi|+257\n" +
"Cabo Verde|+238\n" +
"Cambodia|+855\n" +
"Cameroon|+237\n" +
"Canada|+1\n" +
"Cayman Islands|+1 345\n" +
"Central African Rep.|+236\n" +
"Chad|+235\n" +
"Chile|+56\n" +
"China|+86\n" +
"Colombia|+57\n" +
"Comoros|+269\n" +
"Congo (Rep. of the)|+242\n" +
"Cook Islands|+682\n" +
"Costa Rica|+506\n" +
"Côte d'Ivoire|+225\n" +
"Croatia|+385\n" +
"Cuba|+53\n" +
"Curaçao|+599\n" +
"Cyprus|+357\n" +
"Czech Rep.|+420\n" +
"Dem. People's Rep. of Korea|+850\n" +
"Dem. Rep. of the Congo|+243\n" +
"Denmark|+45\n" +
"Diego Garcia|+246\n" +
"Djibouti|+253\n" +
"Dominica|+1 767\n" +
"Dominican Rep.|+1 809\n" +
"Ecuador|+593\n" +
"Egypt|+20\n" +
"El Salvador|+503\n" +
"Equatorial Guinea|+240\n" +
"Eritrea|+291\n" +
"Estonia|+372\n" +
"Eswatini|+268\n" +
"Ethiopia|+251\n" +
"Falkland Islands (Malvinas)|+500\n" +
"Faroe Islands|+298\n" +
"Fiji|+679\n" +
"Finland|+358\n" +
"France|+33\n" +
"French Departments and Territories in the Indian Ocean|+262\n" +
"French Guiana|+594\n" +
"French Polynesia|+689\n" +
"Gabon|+241\n" +
"Gambia|+220\n" +
"Georgia|+995\n" +
"Germany|+49\n" +
"Ghana|+233\n" +
"Gibraltar|+350\n" +
"Greece|+30\n" +
"Greenland|+299\n" +
"Grenada|+1 473\n" +
"Guadeloupe|+590\n" +
"Guam|+1 671\n" +
"Guatemala|+502\n" +
"Guinea|+224\n" +
"Guinea-Bissau|+245\n" +
"Guyana|+592\n" +
"Haiti|+509\n" +
"Honduras|+504\n" +
"Hong Kong, China|+852\n" +
"Hungary|+36\n" +
"Iceland|+354\n" +
"India|+91\n" +
"Indonesia|+62\n" +
"Iran (Islamic Republic of)|+98\n" +
"Iraq|+964\n" +
"Ireland|+353\n" +
"Israel|+972\n" +
"Italy|+39\n" +
"Jamaica|+1 876\n" +
"Japan|+81\n" +
"Jordan|+962\n" +
"Kazakhstan|+7\n" +
"Kenya|+254\n" +
"Kiribati|+686\n" +
"Korea (Rep. of)|+82\n" +
"Kosovo*|+383\n" +
"Kuwait|+965\n" +
"Kyrgyzstan|+996\n" +
"Lao P.D.R.|+856\n" +
"Latvia|+371\n" +
"Lebanon|+961\n" +
"Lesotho|+266\n" +
"Liberia|+231\n" +
"Libya|+218\n" +
"Liechtenstein|+423\n" +
"Lithuania|+370\n" +
"Luxembourg|+352\n" +
"Macao, China|+853\n" +
"Madagascar|+261\n" +
"Malawi|+265\n" +
"Malaysia|+60\n" +
"Maldives|+960\n" +
"Mali|+223\n" +
"Malta|+356\n" +
"Marshall Islands|+692\n" +
"Martinique|+596\n" +
"Mauritania|+222\n" +
"Mauritius|+230\n" +
"Mexico|+52\n" +
"Micronesia|+691\n" +
"Moldova|+373\n" +
"Monaco|+377\n" +
"Mongolia|+976\n" +
"Montenegro|+382\n" +
"Montserrat|+1 664\n" +
"Morocco|+212\n" +
"Mozambique|+258\n" +
"Myanmar|+95\n" +
"Namibia|+264\n" +
"Nauru|+674\n" +
"Nepal|+977\n" +
"Netherlands|+31\n" +
"New Caledonia|+687\n" +
"New Zealand|+64\n" +
"Nicaragua|+505\n" +
"Niger|+227\n" +
"Nigeria|+234\n" +
"Niue|+683\n" +
"Norfolk Island|+672\n" +
"North Macedonia|+389\n" +
"Northern Mariana Islands|+1 670\n" +
"Norway|+47\n" +
"Oman|+968\n" +
"Pakistan|+92\n" +
"Palau|+680\n" +
"Palestine, State of|+970\n" +
"Panama|+507\n" +
"Papua New Guinea|+675\n" +
"Paraguay|+595\n" +
"Peru|+51\n" +
"Philippines|+63\n" +
"Poland|+48\n" +
"Portugal|+351\n" +
"Puerto Rico|+1 787\n" +
"Qatar|+974\n" +
"Romania|+40\n" +
"Russian Federation|+7\n" +
"Rwanda|+250\n" +
"Saint Helena and Tristan da Cunha|+290\n" +
"Saint Kitts and Nevis|+1 869\n" +
"Saint Lucia|+1 758\n" +
"Saint Pierre and Miquelon|+508\n" +
"Saint Vincent and the Grenadines|+1 784\n" +
"Samoa|+685\n" +
"San Marino|+378\n" +
"Sao Tome and Principe|+239\n" +
"Saudi Arabia|+966\n" +
"Senegal|+221\n" +
"Serbia|+381\n" +
"Seychelles|+248\n" +
"Sierra Leone|+232\n" +
"Singapore|+65\n" +
"Sint Maarten (Dutch part)|+1 721\n" +
"Slovakia|+421\n" +
"Slovenia|+386\n" +
"Solomon Islands|+677\n" +
"Somalia|+252\n" +
"South Africa|+27\n" +
"South Sudan|+211\n" +
"Spain|+34\n" +
"Sri Lanka|+94\n" +
"Sudan|+249\n" +
"Suriname|+597\n" +
"Sweden|+46\n" +
"Switzerland|+41\n" +
"Syrian Arab Republic|+963\n" +
"Taiwan, China|+886\n" +
"Tajikistan|+992\n" +
"Tanzania|+255\n" +
"Thailand|+66\n" +
"Timor-Leste|+670\n" +
"Togo|+228\n" +
"Tokelau|+690\n" +
"Tonga|+676\n" +
"Trinidad and Tobago|+1 868\n" +
"Tunisia|+216\n" +
"Türkiye|+90\n" +
"Turkmenistan|+993\n" +
"Turks and Caicos|+1 649\n" +
"Tuvalu|+688\n" +
"Uganda|+256\n" +
"Ukraine|+380\n" +
"United Arab Emirates|+971\n" +
"United Kingdom|+44\n" +
"United States|+1\n" +
"United States Virgin Islands|+1 340\n" +
"Uruguay|+598\n" +
"Uzbekistan|+998\n" +
"Vanuatu|+678\n" +
"Venezuela|+58\n" +
"Viet Nam|+84\n" +
"Wallis and Futuna|+681\n" +
"Yemen|+967\n" +
"Zambia|+260\n" +
"Zimbabwe|+263\n" +
"AT&T Cingular Wireless Network|+882 37\n" +
"China Telecommunications Corporation Satellite Communications Branch|+882 52\n" +
"Globalstar Inc.|+881 8\n" +
"Inmarsat|+870\n" +
"Iridium|+881 6\n" +
"Maritime Communications Partner (MCP)|+882 32\n" +
"Thuraya|+882 16";

    /// <summary>
    /// Splitting on both '\r' and '\n' with RemoveEmptyEntries accepts either line-ending style and
    /// leaves no blank entries, so every entry contains a pipe. That matters because Countries
    /// slices up to IndexOf('|'), and a slice ending at -1 would throw. This field must stay
    /// declared above Countries, because static initializers run in textual order. Moving it below
    /// would make Countries read a null array during type initialization.
    /// </summary>
    private static readonly string[] Entries = Data.Split(new[] { '\r', '\n' },
        System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Noms de pays triés par ordre alphabétique.</summary>
    public static IReadOnlyList<string> Countries { get; } = Entries
        .Select(x => x[..x.IndexOf('|')])
        .OrderBy(x => x)
        .ToList();

    /// <summary>Indicatif international (ex. « +33 ») pour un nom de pays,
    /// ou chaîne vide si le pays est introuvable.</summary>
    public static string CodeFor(string country)
    {
        // Null, empty or whitespace-only input returns an empty string at once, which is the same
        // value a failed lookup gives. Other input is not trimmed, so " France" with a leading
        // space finds no entry.
        if (string.IsNullOrWhiteSpace(country)) return string.Empty;
        // Appending the pipe anchors the match to the whole name. For example, "Niger" matches
        // "Niger|+227" but not "Nigeria|+234", because the character right after the name must be
        // '|'. OrdinalIgnoreCase only folds case, so "france" finds "France|+33", but "Cote
        // d'Ivoire" does not match "Côte d'Ivoire". The scan keeps the table's declaration order
        // and stops at the first match.
        var hit = Entries.FirstOrDefault(x =>
            x.StartsWith(country + "|", System.StringComparison.OrdinalIgnoreCase));
        // Returns everything after the first pipe exactly as stored, including inner spaces. For
        // example, "American Samoa" yields "+1 684" and "Iridium" yields "+881 6", so callers
        // receive a display string rather than bare digits. A code is not unique to one name:
        // "Canada" and "United States" both yield "+1", and "Kazakhstan" and "Russian Federation"
        // both yield "+7". Reverse lookup from a code to a single country is therefore ambiguous.
        return hit is null ? string.Empty
            : hit[(hit.IndexOf('|') + 1)..];
    }
}
