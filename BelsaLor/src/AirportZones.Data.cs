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
        "ABE=America/New_York;ABQ=America/Denver;ACK=America/New_York;ACV=America/Los_Angeles;AEX=America/Chicago;" +
        "AGS=America/New_York;ALB=America/New_York;AMA=America/Chicago;ANC=America/Anchorage;ASE=America/Denver;" +
        "ATL=America/New_York;ATW=America/Chicago;ATY=America/Chicago;AUS=America/Chicago;AVL=America/New_York;" +
        "AVP=America/New_York;AZO=America/Detroit;BDL=America/New_York;BFF=America/Denver;BFL=America/Los_Angeles;" +
        "BGR=America/New_York;BHM=America/Chicago;BIL=America/Denver;BIS=America/Chicago;BMI=America/Chicago;" +
        "BNA=America/Chicago;BOI=America/Boise;BOS=America/New_York;BPT=America/Chicago;BQN=America/Puerto_Rico;" +
        "BRO=America/Chicago;BTR=America/Chicago;BTV=America/New_York;BUF=America/New_York;BUR=America/Los_Angeles;" +
        "BWI=America/New_York;BZN=America/Denver;CAE=America/New_York;CAK=America/New_York;CHA=America/New_York;" +
        "CHO=America/New_York;CHS=America/New_York;CIC=America/Los_Angeles;CID=America/Chicago;" +
        "CLE=America/New_York;CLL=America/Chicago;CLT=America/New_York;CMH=America/New_York;CMI=America/Chicago;" +
        "CMX=America/Detroit;CNY=America/Denver;COD=America/Denver;COS=America/Denver;COU=America/Chicago;" +
        "CPR=America/Denver;CRP=America/Chicago;CRW=America/New_York;CVG=America/New_York;CWA=America/Chicago;" +
        "CYS=America/Denver;DAY=America/New_York;DCA=America/New_York;DDC=America/Chicago;DFW=America/Chicago;" +
        "DIK=America/Denver;DLH=America/Chicago;DRO=America/Denver;DRT=America/Chicago;DSM=America/Chicago;" +
        "DTW=America/Detroit;DVL=America/Chicago;EAR=America/Chicago;ECP=America/Chicago;EGE=America/Denver;" +
        "ELP=America/Denver;ERI=America/New_York;EUG=America/Los_Angeles;EVV=America/Chicago;EYW=America/New_York;" +
        "FAI=America/Anchorage;FAR=America/Chicago;FAT=America/Los_Angeles;FCA=America/Denver;FLL=America/New_York;" +
        "FNT=America/Detroit;FSD=America/Chicago;FWA=America/Indiana/Indianapolis;GCC=America/Denver;" +
        "GCK=America/Chicago;GEG=America/Los_Angeles;GJT=America/Denver;GPT=America/Chicago;GRB=America/Chicago;" +
        "GRK=America/Chicago;GRR=America/Detroit;GSO=America/New_York;GSP=America/New_York;GTF=America/Denver;" +
        "GUC=America/Denver;HDN=America/Denver;HHH=America/New_York;HLN=America/Denver;HNL=Pacific/Honolulu;" +
        "HPN=America/New_York;HRL=America/Chicago;HSV=America/Chicago;HYS=America/Chicago;ICT=America/Chicago;" +
        "IDA=America/Boise;ILM=America/New_York;IND=America/Indiana/Indianapolis;ITH=America/New_York;" +
        "JAC=America/Denver;JAN=America/Chicago;JAX=America/New_York;JFK=America/New_York;JMS=America/Chicago;" +
        "KOA=Pacific/Honolulu;LAN=America/Detroit;LAR=America/Denver;LAS=America/Los_Angeles;LBB=America/Chicago;" +
        "LBF=America/Chicago;LBL=America/Chicago;LCH=America/Chicago;LEX=America/New_York;LFT=America/Chicago;" +
        "LGA=America/New_York;LIH=Pacific/Honolulu;LIT=America/Chicago;LNK=America/Chicago;LRD=America/Chicago;" +
        "LWB=America/New_York;MAF=America/Chicago;MBS=America/Detroit;MCI=America/Chicago;MCO=America/New_York;" +
        "MDT=America/New_York;MEM=America/Chicago;MFE=America/Chicago;MFR=America/Los_Angeles;MGM=America/Chicago;" +
        "MHT=America/New_York;MIA=America/New_York;MKE=America/Chicago;MKG=America/Detroit;MLI=America/Chicago;" +
        "MLU=America/Chicago;MMH=America/Los_Angeles;MOB=America/Chicago;MOT=America/Chicago;MQT=America/Detroit;" +
        "MRY=America/Los_Angeles;MSN=America/Chicago;MSO=America/Denver;MSP=America/Chicago;MSY=America/Chicago;" +
        "MTJ=America/Denver;MVY=America/New_York;MYR=America/New_York;OAJ=America/New_York;OAK=America/Los_Angeles;" +
        "OGG=Pacific/Honolulu;OKC=America/Chicago;OMA=America/Chicago;ONT=America/Los_Angeles;ORF=America/New_York;" +
        "OTH=America/Los_Angeles;PAH=America/Chicago;PBI=America/New_York;PDX=America/Los_Angeles;" +
        "PHL=America/New_York;PHX=America/Phoenix;PIA=America/Chicago;PIR=America/Chicago;PIT=America/New_York;" +
        "PNS=America/Chicago;PRC=America/Phoenix;PSC=America/Los_Angeles;PSP=America/Los_Angeles;" +
        "PVD=America/New_York;PWM=America/New_York;RAP=America/Denver;RDD=America/Los_Angeles;" +
        "RDM=America/Los_Angeles;RDU=America/New_York;RIC=America/New_York;RIW=America/Denver;RKS=America/Denver;" +
        "RNO=America/Los_Angeles;ROA=America/New_York;ROC=America/New_York;RST=America/Chicago;" +
        "RSW=America/New_York;SAF=America/Denver;SAN=America/Los_Angeles;SAT=America/Chicago;SAV=America/New_York;" +
        "SBA=America/Los_Angeles;SBN=America/Indiana/Indianapolis;SBP=America/Los_Angeles;SCE=America/New_York;" +
        "SDF=America/Kentucky/Louisville;SEA=America/Los_Angeles;SGF=America/Chicago;SGU=America/Denver;" +
        "SHR=America/Denver;SHV=America/Chicago;SJC=America/Los_Angeles;SJT=America/Chicago;" +
        "SJU=America/Puerto_Rico;SLC=America/Denver;SLN=America/Chicago;SMF=America/Los_Angeles;" +
        "SNA=America/Los_Angeles;SPI=America/Chicago;SRQ=America/New_York;STL=America/Chicago;" +
        "STS=America/Los_Angeles;STT=America/St_Thomas;STX=America/St_Thomas;SUN=America/Boise;SUX=America/Chicago;" +
        "SYR=America/New_York;TLH=America/New_York;TPA=America/New_York;TRI=America/New_York;TUL=America/Chicago;" +
        "TUS=America/Phoenix;TVC=America/Detroit;TYR=America/Chicago;TYS=America/New_York;VPS=America/Chicago;" +
        "XNA=America/Chicago;XWA=America/Chicago;" +
        // Canada, Mexico, Central and South America, the Caribbean
        "YEG=America/Edmonton;YHZ=America/Halifax;YOW=America/Toronto;YQB=America/Toronto;YUL=America/Toronto;" +
        "YVR=America/Vancouver;YWG=America/Winnipeg;YXE=America/Regina;YYC=America/Edmonton;YYZ=America/Toronto;" +
        "AGU=America/Mexico_City;BJX=America/Mexico_City;CUN=America/Cancun;CUU=America/Chihuahua;" +
        "CZM=America/Cancun;GDL=America/Mexico_City;HUX=America/Mexico_City;MEX=America/Mexico_City;" +
        "MID=America/Merida;MLM=America/Mexico_City;MTY=America/Monterrey;MZT=America/Mazatlan;" +
        "OAX=America/Mexico_City;PVR=America/Mexico_City;PXM=America/Mexico_City;QRO=America/Mexico_City;" +
        "SJD=America/Mazatlan;SLP=America/Mexico_City;TQO=America/Cancun;TRC=America/Monterrey;" +
        "VER=America/Mexico_City;VSA=America/Mexico_City;ZIH=America/Mexico_City;ZLO=America/Mexico_City;" +
        "BZE=America/Belize;GUA=America/Guatemala;LIR=America/Costa_Rica;MGA=America/Managua;PTY=America/Panama;" +
        "RTB=America/Tegucigalpa;SAL=America/El_Salvador;SAP=America/Tegucigalpa;SJO=America/Costa_Rica;" +
        "TGU=America/Tegucigalpa;XPL=America/Tegucigalpa;BOG=America/Bogota;CTG=America/Bogota;" +
        "EZE=America/Argentina/Buenos_Aires;GEO=America/Guyana;GIG=America/Sao_Paulo;GRU=America/Sao_Paulo;" +
        "GYE=America/Guayaquil;LIM=America/Lima;MDE=America/Bogota;SCL=America/Santiago;UIO=America/Guayaquil;" +
        "ANU=America/Antigua;AUA=America/Aruba;BDA=Atlantic/Bermuda;BGI=America/Barbados;BON=America/Kralendijk;" +
        "CUR=America/Curacao;ELH=America/Nassau;GCM=America/Cayman;GGT=America/Nassau;GND=America/Grenada;" +
        "HAV=America/Havana;LRM=America/Santo_Domingo;MBJ=America/Jamaica;NAS=America/Nassau;" +
        "PAP=America/Port-au-Prince;PLS=America/Grand_Turk;POP=America/Santo_Domingo;POS=America/Port_of_Spain;" +
        "PUJ=America/Santo_Domingo;SDQ=America/Santo_Domingo;SKB=America/St_Kitts;STI=America/Santo_Domingo;" +
        "SXM=America/Lower_Princes;UVF=America/St_Lucia;" +
        // Europe, Africa, the Middle East
        "AMS=Europe/Amsterdam;ARN=Europe/Stockholm;ATH=Europe/Athens;BCN=Europe/Madrid;BER=Europe/Berlin;" +
        "BIO=Europe/Madrid;BRI=Europe/Rome;BRU=Europe/Brussels;CDG=Europe/Paris;CPH=Europe/Copenhagen;" +
        "DBV=Europe/Zagreb;DUB=Europe/Dublin;EDI=Europe/London;FAO=Europe/Lisbon;FCO=Europe/Rome;" +
        "FNC=Atlantic/Madeira;FRA=Europe/Berlin;GLA=Europe/London;GOH=America/Nuuk;GVA=Europe/Zurich;" +
        "IST=Europe/Istanbul;KEF=Atlantic/Reykjavik;LHR=Europe/London;LIS=Europe/Lisbon;MAD=Europe/Madrid;" +
        "MAN=Europe/London;MUC=Europe/Berlin;MXP=Europe/Rome;NAP=Europe/Rome;NCE=Europe/Paris;OPO=Europe/Lisbon;" +
        "OTP=Europe/Bucharest;PDL=Atlantic/Azores;PMI=Europe/Madrid;PMO=Europe/Rome;PRG=Europe/Prague;" +
        "SCQ=Europe/Madrid;SNN=Europe/Dublin;SPU=Europe/Zagreb;VCE=Europe/Rome;ZRH=Europe/Zurich;ACC=Africa/Accra;" +
        "CPT=Africa/Johannesburg;JNB=Africa/Johannesburg;LOS=Africa/Lagos;RAK=Africa/Casablanca;AMM=Asia/Amman;" +
        "DXB=Asia/Dubai;TLV=Asia/Jerusalem;" +
        // Asia and the Pacific
        "BKK=Asia/Bangkok;BLR=Asia/Kolkata;BOM=Asia/Kolkata;CEB=Asia/Manila;DEL=Asia/Kolkata;FUK=Asia/Tokyo;" +
        "HKG=Asia/Hong_Kong;HND=Asia/Tokyo;ICN=Asia/Seoul;KIX=Asia/Tokyo;MNL=Asia/Manila;NGO=Asia/Tokyo;" +
        "NRT=Asia/Tokyo;PEK=Asia/Shanghai;PVG=Asia/Shanghai;SGN=Asia/Ho_Chi_Minh;SIN=Asia/Singapore;" +
        "TPE=Asia/Taipei;ULN=Asia/Ulaanbaatar;ADL=Australia/Adelaide;AKL=Pacific/Auckland;BNE=Australia/Brisbane;" +
        "CHC=Pacific/Auckland;KSA=Pacific/Kosrae;KWA=Pacific/Kwajalein;MAJ=Pacific/Majuro;MEL=Australia/Melbourne;" +
        "NAN=Pacific/Fiji;PNI=Pacific/Pohnpei;PPT=Pacific/Tahiti;ROP=Pacific/Saipan;ROR=Pacific/Palau;" +
        "SPN=Pacific/Saipan;SYD=Australia/Sydney;TKK=Pacific/Chuuk;YAP=Pacific/Chuuk;";
}
