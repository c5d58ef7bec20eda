/*
 * Maps two-letter country codes to display names and to flag sprites. Names parses k_countries
 * once into a static table that every CountryFlags asset shares, and both GetCountryCodes and
 * GetCountryName read from that table. GetFlag keeps a cache per asset: it makes one 1×1 sprite
 * for a code on the first request and returns that same sprite on later ones. No call order is
 * needed, since the first call to either name method builds the table.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The countries a player can pick for the leaderboard, by ISO 3166 code, with their English names
/// and flags. "" and codes it has no country for are named "None".
/// </summary>
public class CountryFlags : ScriptableObject
{
    // CODE=Name pairs, ';' between them.
    const string k_countries =
    "AD=Andorra;AE=United Arab Emirates;AF=Afghanistan;AG=Antigua & Barbuda;AI=Anguilla;AL=Albania;AM=Armenia;" +
    "AO=Angola;AQ=Antarctica;AR=Argentina;AS=American Samoa;AT=Austria;AU=Australia;AW=Aruba;AX=Åland Islands;" +
    "AZ=Azerbaijan;BA=Bosnia & Herzegovina;BB=Barbados;BD=Bangladesh;BE=Belgium;BF=Burkina Faso;BG=Bulgaria;" +
    "BH=Bahrain;BI=Burundi;BJ=Benin;BL=St. Barthélemy;BM=Bermuda;BN=Brunei;BO=Bolivia;BQ=Caribbean Netherlands;" +
    "BR=Brazil;BS=Bahamas;BT=Bhutan;BV=Bouvet Island;BW=Botswana;BY=Belarus;BZ=Belize;CA=Canada;" +
    "CC=Cocos (Keeling) Islands;CD=Congo - Kinshasa;CF=Central African Republic;CG=Congo - Brazzaville;" +
    "CH=Switzerland;CI=Côte d’Ivoire;CK=Cook Islands;CL=Chile;CM=Cameroon;CN=China;CO=Colombia;CR=Costa Rica;" +
    "CU=Cuba;CV=Cape Verde;CW=Curaçao;CX=Christmas Island;CY=Cyprus;CZ=Czechia;DE=Germany;DJ=Djibouti;" +
    "DK=Denmark;DM=Dominica;DO=Dominican Republic;DZ=Algeria;EC=Ecuador;EE=Estonia;EG=Egypt;ER=Eritrea;" +
    "ES=Spain;ET=Ethiopia;FI=Finland;FJ=Fiji;FK=Falkland Islands;FM=Micronesia;FO=Faroe Islands;FR=France;" +
    "GA=Gabon;GB=United Kingdom;GD=Grenada;GE=Georgia;GF=French Guiana;GG=Guernsey;GH=Ghana;GI=Gibraltar;" +
    "GL=Greenland;GM=Gambia;GN=Guinea;GP=Guadeloupe;GQ=Equatorial Guinea;GR=Greece;" +
    "GS=South Georgia & South Sandwich Islands;GT=Guatemala;GU=Guam;GW=Guinea-Bissau;GY=Guyana;" +
    "HK=Hong Kong SAR China;HM=Heard & McDonald Islands;HN=Honduras;HR=Croatia;HT=Haiti;HU=Hungary;" +
    "ID=Indonesia;IE=Ireland;IL=Israel;IM=Isle of Man;IN=India;IO=British Indian Ocean Territory;IQ=Iraq;" +
    "IR=Iran;IS=Iceland;IT=Italy;JE=Jersey;JM=Jamaica;JO=Jordan;JP=Japan;KE=Kenya;KG=Kyrgyzstan;KH=Cambodia;" +
    "KI=Kiribati;KM=Comoros;KN=St. Kitts & Nevis;KP=North Korea;KR=South Korea;KW=Kuwait;KY=Cayman Islands;" +
    "KZ=Kazakhstan;LA=Laos;LB=Lebanon;LC=St. Lucia;LI=Liechtenstein;LK=Sri Lanka;LR=Liberia;LS=Lesotho;" +
    "LT=Lithuania;LU=Luxembourg;LV=Latvia;LY=Libya;MA=Morocco;MC=Monaco;MD=Moldova;ME=Montenegro;MF=St. Martin;" +
    "MG=Madagascar;MH=Marshall Islands;MK=North Macedonia;ML=Mali;MM=Myanmar (Burma);MN=Mongolia;" +
    "MO=Macao SAR China;MP=Northern Mariana Islands;MQ=Martinique;MR=Mauritania;MS=Montserrat;MT=Malta;" +
    "MU=Mauritius;MV=Maldives;MW=Malawi;MX=Mexico;MY=Malaysia;MZ=Mozambique;NA=Namibia;NC=New Caledonia;" +
    "NE=Niger;NF=Norfolk Island;NG=Nigeria;NI=Nicaragua;NL=Netherlands;NO=Norway;NP=Nepal;NR=Nauru;NU=Niue;" +
    "NZ=New Zealand;OM=Oman;PA=Panama;PE=Peru;PF=French Polynesia;PG=Papua New Guinea;PH=Philippines;" +
    "PK=Pakistan;PL=Poland;PM=St. Pierre & Miquelon;PN=Pitcairn Islands;PR=Puerto Rico;" +
    "PS=Palestinian Territories;PT=Portugal;PW=Palau;PY=Paraguay;QA=Qatar;RE=Réunion;RO=Romania;RS=Serbia;" +
    "RU=Russia;RW=Rwanda;SA=Saudi Arabia;SB=Solomon Islands;SC=Seychelles;SD=Sudan;SE=Sweden;SG=Singapore;" +
    "SH=St. Helena;SI=Slovenia;SJ=Svalbard & Jan Mayen;SK=Slovakia;SL=Sierra Leone;SM=San Marino;SN=Senegal;" +
    "SO=Somalia;SR=Suriname;SS=South Sudan;ST=São Tomé & Príncipe;SV=El Salvador;SX=Sint Maarten;SY=Syria;" +
    "SZ=Eswatini;TC=Turks & Caicos Islands;TD=Chad;TF=French Southern Territories;TG=Togo;TH=Thailand;" +
    "TJ=Tajikistan;TK=Tokelau;TL=Timor-Leste;TM=Turkmenistan;TN=Tunisia;TO=Tonga;TR=Turkey;" +
    "TT=Trinidad & Tobago;TV=Tuvalu;TW=Taiwan;TZ=Tanzania;UA=Ukraine;UG=Uganda;UM=U.S. Outlying Islands;" +
    "US=United States;UY=Uruguay;UZ=Uzbekistan;VA=Vatican City;VC=St. Vincent & Grenadines;VE=Venezuela;" +
    "VG=British Virgin Islands;VI=U.S. Virgin Islands;VN=Vietnam;VU=Vanuatu;WF=Wallis & Futuna;WS=Samoa;" +
    "XK=Kosovo;YE=Yemen;YT=Mayotte;ZA=South Africa;ZM=Zambia;ZW=Zimbabwe";

    /// <summary>
    /// Built on first use by Names and never cleared in this code. It is static, so every instance
    /// shares it.
    /// </summary>
    private static Dictionary<string, string> s_names;
    /// <summary>
    /// Held per instance, so two CountryFlags assets each make their own sprite for the same code.
    /// </summary>
    private readonly Dictionary<string, Sprite> m_flags = new();

    private static Dictionary<string, string> Names()
    {
        if (s_names == null)
        {
            s_names = new Dictionary<string, string>();
            // Each entry must be two letters, then '=', then the name. Substring(0, 2) takes the
            // code and Substring(3) skips the '=', so "AD=Andorra" gives "AD" → "Andorra". A code
            // written twice keeps its last name. An empty entry, such as one after a trailing ';',
            // would make Substring throw.
            foreach (string country in k_countries.Split(';'))
                s_names[country.Substring(0, 2)] = country.Substring(3);
        }
        return s_names;
    }

    public IEnumerable<string> GetCountryCodes()
    {
        // Only the table's codes are listed, so "" and unknown codes never appear here, though
        // GetCountryName still answers them with "None".
        return Names().Keys;
    }

    public string GetCountryName(string code)
    {
        // The null check comes first because Dictionary.TryGetValue throws on a null key. Null, ""
        // and unknown codes all end in "None". The lookup is case-sensitive, so "ad" also gives
        // "None".
        return code != null && Names().TryGetValue(code, out string name) ? name : "None";
    }

    /// <summary>
    /// The flag art is a blank placeholder sprite per country.
    /// </summary>
    public Sprite GetFlag(string code)
    {
        // The code must not be null, since TryGetValue throws on a null key. Any other string,
        // even one with no country in the table, gets its own sprite.
        if (!m_flags.TryGetValue(code, out Sprite flag))
        {
            // This is a new 1×1 texture, with a rect that covers all of it and the pivot at its
            // centre.
            flag = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            // Each cached sprite carries its code as its name, so the sprites can be told apart.
            flag.name = code;
            m_flags[code] = flag;
        }
        return flag;
    }
}
