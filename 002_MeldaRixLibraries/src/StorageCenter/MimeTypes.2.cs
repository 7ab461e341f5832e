/*
 * Maps a file name to a MIME content type string using a fixed table keyed by lowercase extension.
 * Get first calls MakeTable, which fills the shared static Hashtable on its first call and returns
 * at once on later calls. Get then asks GetFileExtension to reduce the name to a lowercase
 * extension such as ".pdf" and looks that up in the table. A name whose extension is not a key
 * gets "application/octet-stream", and so does a name with no extension at all. The class holds no
 * instance state and cannot be constructed from outside.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Returns the Mime Type for the filename passed in.
    /// </summary>
    public class MimeTypes
    {
        /// <summary>
        /// Stays null until the first call to Get, then is shared by every later caller; keys are
        /// extensions with their leading dot in lowercase, and values are MIME type strings.
        /// </summary>
        private static Hashtable _lookup;

        /// <summary>
        /// The private constructor blocks instantiation, since every member is static.
        /// </summary>
        private MimeTypes()
        {
        }

        /// <summary>
        /// Builds the mime type lookup table
        /// </summary>
        private static void MakeTable()
        {
            // A non-null table means an earlier call already filled it, so repeat calls to Get
            // skip the whole fill.
            if (_lookup != null)
            {
                // already made
                return;
            }
            
            // Assignment through the indexer overwrites an existing key instead of throwing, so a
            // repeated extension below would keep its last value.
            _lookup = new Hashtable();

            // Every key is written in lowercase with its leading dot, because GetFileExtension
            // lowercases its result and the default Hashtable comparison for strings is
            // case-sensitive; a key added in any other case would never match.
            _lookup[".323"] = "text/h323";
            _lookup[".acx"] = "application/internet-property-stream";
            _lookup[".ai"] = "application/postscript";
            // Several extensions share one type: .aif, .aifc and .aiff all give audio/x-aiff, and
            // lookups by any of them return the same string.
            _lookup[".aif"] = "audio/x-aiff";
            _lookup[".aifc"] = "audio/x-aiff";
            _lookup[".aiff"] = "audio/x-aiff";
            _lookup[".asf"] = "video/x-ms-asf";
            _lookup[".asr"] = "video/x-ms-asf";
            _lookup[".asx"] = "video/x-ms-asf";
            _lookup[".au"] = "audio/basic";
            _lookup[".avi"] = "video/x-msvideo";
            _lookup[".axs"] = "application/olescript";
            _lookup[".bas"] = "text/plain";
            _lookup[".bcpio"] = "application/x-bcpio";
            // Entries mapped to application/octet-stream give the same result as an unknown
            // extension would in Get; they are listed alongside the others.
            _lookup[".bin"] = "application/octet-stream";
            _lookup[".bmp"] = "image/bmp";
            _lookup[".c"] = "text/plain";
            _lookup[".cat"] = "application/vnd.ms-pkiseccat";
            _lookup[".cdf"] = "application/x-cdf";
            _lookup[".cer"] = "application/x-x509-ca-cert";
            _lookup[".class"] = "application/octet-stream";
            _lookup[".clp"] = "application/x-msclip";
            _lookup[".cmx"] = "image/x-cmx";
            _lookup[".cod"] = "image/cis-cod";
            _lookup[".cpio"] = "application/x-cpio";
            _lookup[".crd"] = "application/x-mscardfile";
            _lookup[".crl"] = "application/pkix-crl";
            _lookup[".crt"] = "application/x-x509-ca-cert";
            _lookup[".cs"] = "text/plain";
            _lookup[".csh"] = "application/x-csh";
            _lookup[".css"] = "text/css";
            _lookup[".db"] = "application/octet-stream";
            _lookup[".dcr"] = "application/x-director";
            _lookup[".der"] = "application/x-x509-ca-cert";
            _lookup[".dir"] = "application/x-director";
            _lookup[".dll"] = "application/x-msdownload";
            _lookup[".dms"] = "application/octet-stream";
            _lookup[".doc"] = "application/msword";
            // .docm, .docx, .dotm and .dotx are separate keys from .doc and .dot, and each maps to
            // its own type rather than to application/msword.
            _lookup[".docm"] = "application/vnd.ms-word.document.macroEnabled.12";
            _lookup[".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            _lookup[".dotm"] = "application/vnd.ms-word.template.macroEnabled.12";
            _lookup[".dotx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.template";
            _lookup[".dot"] = "application/msword";
            _lookup[".dvi"] = "application/x-dvi";
            _lookup[".dwg"] = "application/acad";
            _lookup[".dxf"] = "application/dxf";
            _lookup[".dxr"] = "application/x-director";
            _lookup[".eps"] = "application/postscript";
            _lookup[".etx"] = "text/x-setext";
            _lookup[".evy"] = "application/envoy";
            _lookup[".exe"] = "application/octet-stream";
            _lookup[".fif"] = "application/fractals";
            _lookup[".fla"] = "application/octet-stream";
            _lookup[".flr"] = "x-world/x-vrml";
            _lookup[".fnm"] = "application/fanniemae";
            _lookup[".gif"] = "image/gif";
            _lookup[".gtar"] = "application/x-gtar";
            _lookup[".gz"] = "application/x-gzip";
            _lookup[".h"] = "text/plain";
            _lookup[".hdf"] = "application/x-hdf";
            _lookup[".hlp"] = "application/winhlp";
            _lookup[".hqx"] = "application/mac-binhex40";
            _lookup[".hta"] = "application/hta";
            _lookup[".htc"] = "text/x-component";
            _lookup[".htm"] = "text/html";
            _lookup[".html"] = "text/html";
            _lookup[".htt"] = "text/webviewhtml";
            _lookup[".ico"] = "image/x-icon";
            _lookup[".ief"] = "image/ief";
            _lookup[".iii"] = "application/x-iphone";
            _lookup[".ins"] = "application/x-internet-signup";
            _lookup[".isp"] = "application/x-internet-signup";
            _lookup[".jfif"] = "image/pipeg";
            _lookup[".jpe"] = "image/jpeg";
            _lookup[".jpeg"] = "image/jpeg";
            _lookup[".jpg"] = "image/jpeg";
            _lookup[".js"] = "application/x-javascript";
            _lookup[".latex"] = "application/x-latex";
            _lookup[".ldf"] = "application/octet-stream";
            _lookup[".lha"] = "application/octet-stream";
            _lookup[".lsf"] = "video/x-la-asf";
            _lookup[".lsx"] = "video/x-la-asf";
            _lookup[".lzh"] = "application/octet-stream";
            _lookup[".m13"] = "application/x-msmediaview";
            _lookup[".m14"] = "application/x-msmediaview";
            _lookup[".m3u"] = "audio/x-mpegurl";
            _lookup[".man"] = "application/x-troff-man";
            _lookup[".mdb"] = "application/x-msaccess";
            _lookup[".mdf"] = "application/octet-stream";
            _lookup[".me"] = "application/x-troff-me";
            _lookup[".mht"] = "message/rfc822";
            _lookup[".mhtml"] = "message/rfc822";
            _lookup[".mid"] = "audio/mid";
            _lookup[".mny"] = "application/x-msmoney";
            _lookup[".mov"] = "video/quicktime";
            _lookup[".movie"] = "video/x-sgi-movie";
            // .mp2 and .mpa map to video/mpeg here, while .mp3 maps to audio/mpeg.
            _lookup[".mp2"] = "video/mpeg";
            _lookup[".mp3"] = "audio/mpeg";
            _lookup[".mp4"] = "video/mp4";
            _lookup[".mpa"] = "video/mpeg";
            _lookup[".mpe"] = "video/mpeg";
            _lookup[".mpeg"] = "video/mpeg";
            _lookup[".mpg"] = "video/mpeg";
            _lookup[".mpp"] = "application/vnd.ms-project";
            _lookup[".mpv2"] = "video/mpeg";
            _lookup[".ms"] = "application/x-troff-ms";
            _lookup[".mvb"] = "application/x-msmediaview";
            _lookup[".nws"] = "message/rfc822";
            _lookup[".oda"] = "application/oda";
            _lookup[".p10"] = "application/pkcs10";
            _lookup[".p12"] = "application/x-pkcs12";
            _lookup[".p7b"] = "application/x-pkcs7-certificates";
            _lookup[".p7c"] = "application/x-pkcs7-mime";
            _lookup[".p7m"] = "application/x-pkcs7-mime";
            _lookup[".p7r"] = "application/x-pkcs7-certreqresp";
            _lookup[".p7s"] = "application/x-pkcs7-signature";
            _lookup[".pbm"] = "image/x-portable-bitmap";
            _lookup[".pdf"] = "application/pdf";
            _lookup[".pfx"] = "application/x-pkcs12";
            _lookup[".pgm"] = "image/x-portable-graymap";
            _lookup[".pko"] = "application/ynd.ms-pkipko";
            _lookup[".pma"] = "application/x-perfmon";
            _lookup[".pmc"] = "application/x-perfmon";
            _lookup[".pml"] = "application/x-perfmon";
            _lookup[".pmr"] = "application/x-perfmon";
            _lookup[".pmw"] = "application/x-perfmon";
            _lookup[".png"] = "image/png";
            _lookup[".pnm"] = "image/x-portable-anymap";
            _lookup[".pot"] = "application/vnd.ms-powerpoint";
            _lookup[".potm"] = "application/vnd.ms-powerpoint.template.macroEnabled.12";
            _lookup[".potx"] = "application/vnd.openxmlformats-officedocument.presentationml.template";
            _lookup[".ppam"] = "application/vnd.ms-powerpoint.addin.macroEnabled.12";
            _lookup[".ppm"] = "image/x-portable-pixmap";
            _lookup[".pps"] = "application/vnd.ms-powerpoint";
            _lookup[".ppsx"] = "application/vnd.openxmlformats-officedocument.presentationml.slideshow";
            _lookup[".ppsm"] = "application/vnd.ms-powerpoint.slideshow.macroEnabled.12";
            _lookup[".ppt"] = "application/vnd.ms-powerpoint";
            _lookup[".pptm"] = "application/vnd.ms-powerpoint.presentation.macroEnabled.12";
            _lookup[".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
            _lookup[".prf"] = "application/pics-rules";
            _lookup[".ps"] = "application/postscript";
            _lookup[".pst"] = "application/octet-stream";
            _lookup[".psd"] = "application/photoshop";
            _lookup[".pub"] = "application/x-mspublisher";
            _lookup[".qbb"] = "application/octet-stream";
            _lookup[".qbw"] = "application/octet-stream";
            _lookup[".qt"] = "video/quicktime";
            _lookup[".ra"] = "audio/x-pn-realaudio";
            _lookup[".ram"] = "audio/x-pn-realaudio";
            _lookup[".ras"] = "image/x-cmu-raster";
            _lookup[".rgb"] = "image/x-rgb";
            _lookup[".rmi"] = "audio/mid";
            _lookup[".roff"] = "application/x-troff";
            _lookup[".rtf"] = "application/rtf";
            _lookup[".rtx"] = "text/richtext";
            _lookup[".scd"] = "application/x-msschedule";
            _lookup[".sct"] = "text/scriptlet";
            _lookup[".setpay"] = "application/set-payment-initiation";
            _lookup[".setreg"] = "application/set-registration-initiation";
            _lookup[".sh"] = "application/x-sh";
            _lookup[".shar"] = "application/x-shar";
            _lookup[".sit"] = "application/x-stuffit";
            _lookup[".snd"] = "audio/basic";
            _lookup[".spc"] = "application/x-pkcs7-certificates";
            _lookup[".spl"] = "application/futuresplash";
            _lookup[".src"] = "application/x-wais-source";
            _lookup[".sst"] = "application/vnd.ms-pkicertstore";
            _lookup[".stl"] = "application/vnd.ms-pkistl";
            _lookup[".stm"] = "text/html";
            _lookup[".sv4cpio"] = "application/x-sv4cpio";
            _lookup[".sv4crc"] = "application/x-sv4crc";
            _lookup[".swf"] = "application/x-shockwave-flash";
            _lookup[".t"] = "application/x-troff";
            _lookup[".tar"] = "application/x-tar";
            _lookup[".tcl"] = "application/x-tcl";
            _lookup[".tex"] = "application/x-tex";
            _lookup[".texi"] = "application/x-texinfo";
            _lookup[".texinfo"] = "application/x-texinfo";
            _lookup[".tgz"] = "application/x-compressed";
            _lookup[".tif"] = "image/tiff";
            _lookup[".tiff"] = "image/tiff";
            _lookup[".tr"] = "application/x-troff";
            _lookup[".trm"] = "application/x-msterminal";
            _lookup[".tsv"] = "text/tab-separated-values";
            _lookup[".txt"] = "text/plain";
            _lookup[".uls"] = "text/iuls";
            _lookup[".ustar"] = "application/x-ustar";
            _lookup[".vcf"] = "text/x-vcard";
            _lookup[".vrml"] = "x-world/x-vrml";
            _lookup[".wav"] = "audio/x-wav";
            _lookup[".wcm"] = "application/vnd.ms-works";
            _lookup[".wdb"] = "application/vnd.ms-works";
            _lookup[".wks"] = "application/vnd.ms-works";
            _lookup[".wmf"] = "application/x-msmetafile";
            _lookup[".wp"] = "application/wordperfect";
            _lookup[".wps"] = "application/vnd.ms-works";
            _lookup[".wri"] = "application/x-mswrite";
            _lookup[".wrl"] = "x-world/x-vrml";
            _lookup[".wrz"] = "x-world/x-vrml";
            _lookup[".xaf"] = "x-world/x-vrml";
            _lookup[".xbm"] = "image/x-xbitmap";
            _lookup[".xla"] = "application/vnd.ms-excel";
            _lookup[".xlam"] = "application/vnd.ms-excel.addin.macroEnabled.12";
            _lookup[".xlc"] = "application/vnd.ms-excel";
            _lookup[".xlm"] = "application/vnd.ms-excel";
            _lookup[".xls"] = "application/vnd.ms-excel";
            _lookup[".xlsb"] = "application/vnd.ms-excel.sheet.binary.macroEnabled.12";
            _lookup[".xlsm"] = "application/vnd.ms-excel.sheet.macroEnabled.12";
            _lookup[".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            _lookup[".xlt"] = "application/vnd.ms-excel";
            _lookup[".xltm"] = "application/vnd.ms-excel.template.macroEnabled.12";
            _lookup[".xltx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.template";
            _lookup[".xlw"] = "application/vnd.ms-excel";
            _lookup[".xof"] = "x-world/x-vrml";
            _lookup[".xpm"] = "image/x-xpixmap";
            _lookup[".xwd"] = "image/x-xwindowdump";
            // .z and .zip are distinct keys, and lookups compare the whole extension, so ".z"
            // never matches a ".zip" file name or the reverse.
            _lookup[".z"] = "application/x-compress";
            _lookup[".zip"] = "application/zip";
        }

        /// <summary>
        /// Returns the mime type
        /// </summary>
        public static string Get(string filename)
        {
            // Called on every lookup so the table exists before it is read; after the first call
            // it returns immediately.
            MakeTable();

            // A null filename fails inside GetFileExtension, where Regex.Replace throws
            // ArgumentNullException. An empty or extensionless name yields an empty extension,
            // which no key matches.
            string ext = GetFileExtension(filename);

            // Only exact key matches count. For "Photo.JPG" the extension is ".jpg", which is
            // found and gives image/jpeg. For "archive.tar.gz" only the last part, ".gz", is used,
            // giving application/x-gzip.
            if (_lookup.ContainsKey(ext))
            {
                // Hashtable returns object, so the stored string is turned back into a string with
                // ToString.
                return _lookup[ext].ToString();
            }

            // This fallback covers every extension not in the table, for example "data.xyz" or
            // "README".
            return "application/octet-stream";
        }

        /// <summary>
        /// Return the filename extension
        /// </summary>
        private static string GetFileExtension(string filename)
        {
            // Removes path separators, wildcards, quotes and angle brackets, then trims spaces from
            // both ends and dots from the end. For example, "report.pdf." becomes "report.pdf", and "a/b.txt"
            // becomes "ab.txt". The trim means a trailing dot can never produce an empty
            // extension.
            filename = Regex.Replace(filename, @"[\\\/:\*\?""'<>|]", "").TrimStart(' ').TrimEnd(new[] { ' ', '.' });
            
            // A second pass keeps only printable ASCII characters, from code 32 (space) to 126
            // (tilde), and drops control characters, tabs and any non-ASCII letters. For example,
            // "résumé.pdf" becomes "rsum.pdf", whose extension is still ".pdf".
            var filteredName = new StringBuilder();
        
            foreach (char c in filename)
            {
                // Converting a char gives its UTF-16 code unit. A character outside the Basic
                // Multilingual Plane is stored as two surrogate units, both above 126, so both are
                // dropped.
                int intValue = Convert.ToInt32(c);
                // The bounds are inclusive, so the space itself survives. Spaces inside the name,
                // as in "my file.txt", are kept; only those at the ends were trimmed earlier.
                if (intValue >= 32 && intValue <= 126)
                {
                    filteredName.Append(c);
                }
            }

            // The filtered text replaces filename, so the extension is taken from the printable
            // ASCII form only. A name made entirely of removed characters becomes empty and yields
            // no extension.
            filename = filteredName.ToString();

            // A name that begins with a dot after cleaning is taken whole as the extension. So
            // ".htaccess" stays ".htaccess", and ".tar.gz" stays ".tar.gz", which is not a key and
            // so falls back to octet-stream. Otherwise Path.GetExtension returns the text from the
            // last dot, or an empty string when there is no dot.
            var ext = filename.StartsWith(".") ? filename : Path.GetExtension(filename);
            
            // Lowercasing makes "FILE.PDF" and "file.pdf" resolve to the same key, ".pdf".
            return ext == null ? String.Empty : ext.ToLower();
        }
    }   
}
