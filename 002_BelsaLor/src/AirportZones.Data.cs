namespace BelsaLor;

public static partial class AirportZones
{
    /// <summary>Unpacked <see cref="Data"/>, keyed by upper-case IATA code; null until first use.</summary>
    private static Dictionary<string, string>? _byIata;

    /// <summary>
    /// "CODE=Area/City;" pairs: the airports a United crew schedule names - the hubs, the
    /// domestic and island stations, and the long-haul destinations.
    /// </summary>
    private const string Data =
        // Hubs
        "ORD=America/Chicago;DEN=America/Denver;IAH=America/Chicago;EWR=America/New_York;SFO=America/Los_Angeles;" +
        "LAX=America/Los_Angeles;IAD=America/New_York;GUM=Pacific/Guam;" +
        // Domestic
        "ABQ=America/Denver;ANC=America/Anchorage;ATL=America/New_York;AUS=America/Chicago;BDL=America/New_York;" +
        "BNA=America/Chicago;BOI=America/Boise;BOS=America/New_York;BUR=America/Los_Angeles;BWI=America/New_York;" +
        "BZN=America/Denver;CHS=America/New_York;CLE=America/New_York;CLT=America/New_York;CMH=America/New_York;" +
        "COS=America/Denver;CVG=America/New_York;DCA=America/New_York;DFW=America/Chicago;DTW=America/Detroit;" +
        "EGE=America/Denver;ELP=America/Denver;FLL=America/New_York;HDN=America/Denver;HNL=Pacific/Honolulu;" +
        "IND=America/Indiana/Indianapolis;JAC=America/Denver;JAX=America/New_York;JFK=America/New_York;" +
        "KOA=Pacific/Honolulu;LAS=America/Los_Angeles;LGA=America/New_York;LIH=Pacific/Honolulu;MCI=America/Chicago;" +
        "MCO=America/New_York;MIA=America/New_York;MKE=America/Chicago;MSP=America/Chicago;MSY=America/Chicago;" +
        "OAK=America/Los_Angeles;OGG=Pacific/Honolulu;OKC=America/Chicago;OMA=America/Chicago;ONT=America/Los_Angeles;" +
        "PBI=America/New_York;PDX=America/Los_Angeles;PHL=America/New_York;PHX=America/Phoenix;PIT=America/New_York;" +
        "PSP=America/Los_Angeles;PVD=America/New_York;RDU=America/New_York;RNO=America/Los_Angeles;RSW=America/New_York;" +
        "SAN=America/Los_Angeles;SAT=America/Chicago;SAV=America/New_York;SEA=America/Los_Angeles;SJC=America/Los_Angeles;" +
        "SJU=America/Puerto_Rico;SLC=America/Denver;SMF=America/Los_Angeles;SNA=America/Los_Angeles;STL=America/Chicago;" +
        "STT=America/St_Thomas;TPA=America/New_York;TUS=America/Phoenix;" +
        // Canada, Mexico, Central and South America, the Caribbean
        "YUL=America/Toronto;YVR=America/Vancouver;YYC=America/Edmonton;YYZ=America/Toronto;CUN=America/Cancun;" +
        "GDL=America/Mexico_City;MEX=America/Mexico_City;PVR=America/Mexico_City;SJD=America/Mazatlan;" +
        "BOG=America/Bogota;EZE=America/Argentina/Buenos_Aires;GIG=America/Sao_Paulo;GRU=America/Sao_Paulo;" +
        "GUA=America/Guatemala;LIM=America/Lima;LIR=America/Costa_Rica;PTY=America/Panama;SAL=America/El_Salvador;" +
        "SCL=America/Santiago;SJO=America/Costa_Rica;AUA=America/Aruba;MBJ=America/Jamaica;NAS=America/Nassau;" +
        "PUJ=America/Santo_Domingo;" +
        // Europe, Africa, the Middle East
        "AMS=Europe/Amsterdam;ATH=Europe/Athens;BCN=Europe/Madrid;BRU=Europe/Brussels;CDG=Europe/Paris;" +
        "CPH=Europe/Copenhagen;DUB=Europe/Dublin;EDI=Europe/London;FCO=Europe/Rome;FRA=Europe/Berlin;" +
        "GVA=Europe/Zurich;IST=Europe/Istanbul;LHR=Europe/London;LIS=Europe/Lisbon;MAD=Europe/Madrid;" +
        "MUC=Europe/Berlin;MXP=Europe/Rome;NCE=Europe/Paris;ZRH=Europe/Zurich;ACC=Africa/Accra;CPT=Africa/Johannesburg;" +
        "JNB=Africa/Johannesburg;LOS=Africa/Lagos;AMM=Asia/Amman;DXB=Asia/Dubai;TLV=Asia/Jerusalem;" +
        // Asia and the Pacific
        "BLR=Asia/Kolkata;DEL=Asia/Kolkata;BOM=Asia/Kolkata;HKG=Asia/Hong_Kong;HND=Asia/Tokyo;ICN=Asia/Seoul;" +
        "KIX=Asia/Tokyo;MNL=Asia/Manila;NRT=Asia/Tokyo;PEK=Asia/Shanghai;PVG=Asia/Shanghai;SIN=Asia/Singapore;" +
        "TPE=Asia/Taipei;AKL=Pacific/Auckland;BNE=Australia/Brisbane;MEL=Australia/Melbourne;SYD=Australia/Sydney;" +
        "PPT=Pacific/Tahiti;ROR=Pacific/Palau;SPN=Pacific/Saipan;";
}
