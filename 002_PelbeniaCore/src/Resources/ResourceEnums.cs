/*
 * Value sets for locating resources: container kind, the priority number of each source layer, and
 * 16-bit resource type codes.
 */
namespace Pelbenia.Core.Resources;

/// <summary>
/// Starts at 1, so the default value 0 names no kind.
/// </summary>
public enum ResourceLocationKind {
    Key = 1,
    Directory = 2,
    Erf = 3,
    Rim = 4,
}

/// <summary>
/// Numeric order is TslLayer −10, Chitin 0, Patch 5, TexturePack 10, Module 20, Override 30;
/// default(ResourcePriority) is Chitin, the only member at 0.
/// </summary>
public enum ResourcePriority {
    TslLayer = -10,
    Chitin = 0,
    Patch = 5,
    TexturePack = 10,
    Module = 20,
    Override = 30,
}

/// <summary>
/// Backed by ushort, so each code fits in two bytes and Invalid, 65535, is ushort.MaxValue; codes
/// fall in bands 0–10, 2002–2066, 3000–3011 and 9997–9999, and casting any other number gives an
/// unnamed value.
/// </summary>
public enum ResourceType : ushort {
    Res = 0,
    Bmp = 1,
    Tga = 3,
    Wav = 4,
    Plt = 6,
    Ini = 7,
    Txt = 10,
    Mdl = 2002,
    Nss = 2009,
    Ncs = 2010,
    Are = 2012,
    Set = 2013,
    Ifo = 2014,
    Bic = 2015,
    Wok = 2016,
    TwoDA = 2017,
    Tlk = 2018,
    Txi = 2022,
    Git = 2023,
    Bti = 2024,
    Uti = 2025,
    Btc = 2026,
    Utc = 2027,
    Dlg = 2029,
    Itp = 2030,
    Btt = 2031,
    Utt = 2032,
    Dds = 2033,
    Bts = 2034,
    Uts = 2035,
    Ltr = 2036,
    Gff = 2037,
    Fac = 2038,
    Bte = 2039,
    Ute = 2040,
    Btd = 2041,
    Utd = 2042,
    Btp = 2043,
    Utp = 2044,
    Dft = 2045,
    Gic = 2046,
    Gui = 2047,
    Css = 2048,
    Ccs = 2049,
    Btm = 2050,
    Utm = 2051,
    Dwk = 2052,
    Pwk = 2053,
    Btg = 2054,
    Utg = 2055,
    Jrl = 2056,
    Sav = 2057,
    Utw = 2058,
    FourPC = 2059,
    Ssf = 2060,
    Hak = 2061,
    Nwm = 2062,
    Bik = 2063,
    Ndb = 2064,
    Ptm = 2065,
    Ptt = 2066,
    Lyt = 3000,
    Vis = 3001,
    Rim = 3002,
    Pth = 3003,
    Lip = 3004,
    Bwm = 3005,
    Txb = 3006,
    Tpc = 3007,
    Mdx = 3008,
    Rsv = 3009,
    Sig = 3010,
    Xbx = 3011,
    Erf = 9997,
    Bif = 9998,
    Key = 9999,
    Invalid = 65535,
}
