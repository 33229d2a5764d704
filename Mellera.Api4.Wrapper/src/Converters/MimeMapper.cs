/*
 * Maps a file name to a MIME type by its last extension, using a case-insensitive table that is
 * filled once, on first use. GetMime first calls EnsureMapping, which fills the table under a lock
 * guarded by a flag. It then looks up the extension and falls back to application/octet-stream
 * when no key matches. Only PopulateMappings writes the table, and after that it is only read.
 * Every public lookup goes through EnsureMapping, so callers need no set-up call or call order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Mellera.Api4.Wrapper.Converters
{
	/// <summary>
	/// Static and internal, so one shared table serves every lookup inside the assembly.
	/// </summary>
	internal static class MimeMapper
	{
		/// <summary>
		/// Keys keep the leading dot, because Path.GetExtension returns it. With OrdinalIgnoreCase,
		/// ".PDF", ".pdf" and ".Pdf" are one key, so the table must not hold two spellings of one
		/// extension. This dictionary instance is also the lock object in EnsureMapping.
		/// </summary>
		private static IDictionary<string, string> MimeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Becomes true only after PopulateMappings returns, so a throw while filling leaves it
		/// false.
		/// </summary>
		private static bool m_IsInitialized;

		/// <summary>
		/// Fills the table once, during whichever GetMime call comes first.
		/// </summary>
		private static void EnsureMapping()
		{
			// Fast path: once a fill has succeeded, this test skips the lock on every later call.
			if (!m_IsInitialized)
			{
				lock (MimeMap)
				{
					// Checked again inside the lock because another thread may have filled the
					// table while this one waited. Filling twice would make Add throw on the first
					// repeated key.
					if (!m_IsInitialized)
					{
						// If Add throws here, for example on a duplicate key, the flag stays false
						// and the map keeps the entries added so far. The next call then reruns
						// PopulateMappings and throws on the first key it re-adds, ".323".
						PopulateMappings();
						m_IsInitialized = true;
					}
				}
			}
		}

		/// <summary>
		/// Example: "C:\docs\Report.PDF" gives ".PDF", which matches ".pdf" ignoring case, so the
		/// result is "application/pdf". "README" has no extension, so GetExtension returns an empty
		/// string, no key matches and the result is "application/octet-stream".
		/// </summary>
		public static string GetMime(string fileName)
		{
			// Must run before the lookup: the first call fills the table, and later calls return
			// at once.
			MimeMapper.EnsureMapping();
			// Only the text from the last dot onward is used, and directory parts are ignored. A
			// null fileName yields a null extension, and TryGetValue then throws
			// ArgumentNullException.
			string extension = Path.GetExtension(fileName);
			// TryGetValue overwrites this; on a miss it becomes null, which is why the miss branch
			// returns a literal instead of result.
			string result = string.Empty;
			if (MimeMap.TryGetValue(extension, out result))
			{
				return result;
			}
			// Several table entries map to this same value, so to a caller an unknown extension
			// looks the same as one mapped to octet-stream.
			return "application/octet-stream";
		}

		/// <summary>
		/// The order of the Add calls does not affect lookups. What matters is that each key is
		/// unique ignoring case, because Dictionary.Add throws ArgumentException on a repeat.
		/// </summary>
		private static void PopulateMappings()
		{
			// Each key carries the leading dot; a key added without it would not match, because
			// GetExtension returns extensions with their dot.
			MimeMap.Add(".323", "text/h323");
			MimeMap.Add(".aaf", "application/octet-stream");
			MimeMap.Add(".aca", "application/octet-stream");
			MimeMap.Add(".accdb", "application/msaccess");
			MimeMap.Add(".accde", "application/msaccess");
			MimeMap.Add(".accdt", "application/msaccess");
			MimeMap.Add(".acx", "application/internet-property-stream");
			MimeMap.Add(".afm", "application/octet-stream");
			MimeMap.Add(".ai", "application/postscript");
			MimeMap.Add(".aif", "audio/x-aiff");
			MimeMap.Add(".aifc", "audio/aiff");
			MimeMap.Add(".aiff", "audio/aiff");
			MimeMap.Add(".application", "application/x-ms-application");
			MimeMap.Add(".art", "image/x-jg");
			MimeMap.Add(".asd", "application/octet-stream");
			MimeMap.Add(".asf", "video/x-ms-asf");
			MimeMap.Add(".asi", "application/octet-stream");
			MimeMap.Add(".asm", "text/plain");
			MimeMap.Add(".asr", "video/x-ms-asf");
			MimeMap.Add(".asx", "video/x-ms-asf");
			MimeMap.Add(".atom", "application/atom+xml");
			MimeMap.Add(".au", "audio/basic");
			MimeMap.Add(".avi", "video/x-msvideo");
			MimeMap.Add(".axs", "application/olescript");
			MimeMap.Add(".bas", "text/plain");
			MimeMap.Add(".bcpio", "application/x-bcpio");
			MimeMap.Add(".bin", "application/octet-stream");
			MimeMap.Add(".bmp", "image/bmp");
			MimeMap.Add(".c", "text/plain");
			MimeMap.Add(".cab", "application/octet-stream");
			MimeMap.Add(".calx", "application/vnd.ms-office.calx");
			MimeMap.Add(".cat", "application/vnd.ms-pki.seccat");
			MimeMap.Add(".cdf", "application/x-cdf");
			MimeMap.Add(".chm", "application/octet-stream");
			MimeMap.Add(".class", "application/x-java-applet");
			MimeMap.Add(".clp", "application/x-msclip");
			MimeMap.Add(".cmx", "image/x-cmx");
			MimeMap.Add(".cnf", "text/plain");
			MimeMap.Add(".cod", "image/cis-cod");
			MimeMap.Add(".cpio", "application/x-cpio");
			MimeMap.Add(".cpp", "text/plain");
			MimeMap.Add(".crd", "application/x-mscardfile");
			MimeMap.Add(".crl", "application/pkix-crl");
			MimeMap.Add(".crt", "application/x-x509-ca-cert");
			MimeMap.Add(".csh", "application/x-csh");
			MimeMap.Add(".css", "text/css");
			MimeMap.Add(".csv", "application/octet-stream");
			MimeMap.Add(".cur", "application/octet-stream");
			MimeMap.Add(".dcr", "application/x-director");
			MimeMap.Add(".deploy", "application/octet-stream");
			MimeMap.Add(".der", "application/x-x509-ca-cert");
			MimeMap.Add(".dib", "image/bmp");
			MimeMap.Add(".dir", "application/x-director");
			MimeMap.Add(".disco", "text/xml");
			MimeMap.Add(".dll", "application/x-msdownload");
			MimeMap.Add(".dll.config", "text/xml");
			MimeMap.Add(".dlm", "text/dlm");
			MimeMap.Add(".doc", "application/msword");
			MimeMap.Add(".docm", "application/vnd.ms-word.document.macroEnabled.12");
			MimeMap.Add(".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
			MimeMap.Add(".dot", "application/msword");
			MimeMap.Add(".dotm", "application/vnd.ms-word.template.macroEnabled.12");
			MimeMap.Add(".dotx", "application/vnd.openxmlformats-officedocument.wordprocessingml.template");
			MimeMap.Add(".dsp", "application/octet-stream");
			MimeMap.Add(".dtd", "text/xml");
			MimeMap.Add(".dvi", "application/x-dvi");
			MimeMap.Add(".dwf", "drawing/x-dwf");
			MimeMap.Add(".dwp", "application/octet-stream");
			MimeMap.Add(".dxr", "application/x-director");
			MimeMap.Add(".eml", "message/rfc822");
			MimeMap.Add(".emz", "application/octet-stream");
			MimeMap.Add(".eot", "application/octet-stream");
			MimeMap.Add(".eps", "application/postscript");
			MimeMap.Add(".etx", "text/x-setext");
			MimeMap.Add(".evy", "application/envoy");
			MimeMap.Add(".exe", "application/octet-stream");
			MimeMap.Add(".exe.config", "text/xml");
			MimeMap.Add(".fdf", "application/vnd.fdf");
			MimeMap.Add(".fif", "application/fractals");
			MimeMap.Add(".fla", "application/octet-stream");
			MimeMap.Add(".flr", "x-world/x-vrml");
			MimeMap.Add(".flv", "video/x-flv");
			MimeMap.Add(".gif", "image/gif");
			MimeMap.Add(".gtar", "application/x-gtar");
			// Because only the last extension is looked up, "data.tar.gz" lands here and not on
			// the .tar entry.
			MimeMap.Add(".gz", "application/x-gzip");
			MimeMap.Add(".h", "text/plain");
			MimeMap.Add(".hdf", "application/x-hdf");
			MimeMap.Add(".hdml", "text/x-hdml");
			MimeMap.Add(".hhc", "application/x-oleobject");
			MimeMap.Add(".hhk", "application/octet-stream");
			MimeMap.Add(".hhp", "application/octet-stream");
			MimeMap.Add(".hlp", "application/winhlp");
			MimeMap.Add(".hqx", "application/mac-binhex40");
			MimeMap.Add(".hta", "application/hta");
			MimeMap.Add(".htc", "text/x-component");
			MimeMap.Add(".htm", "text/html");
			MimeMap.Add(".html", "text/html");
			MimeMap.Add(".htt", "text/webviewhtml");
			MimeMap.Add(".hxt", "text/html");
			MimeMap.Add(".ico", "image/x-icon");
			MimeMap.Add(".ics", "application/octet-stream");
			MimeMap.Add(".ief", "image/ief");
			MimeMap.Add(".iii", "application/x-iphone");
			MimeMap.Add(".inf", "application/octet-stream");
			MimeMap.Add(".ins", "application/x-internet-signup");
			MimeMap.Add(".isp", "application/x-internet-signup");
			// An upper-case key; the case-insensitive comparer lets "clip.ivf" match it, and
			// adding ".ivf" as a separate line would throw.
			MimeMap.Add(".IVF", "video/x-ivf");
			MimeMap.Add(".jar", "application/java-archive");
			MimeMap.Add(".java", "application/octet-stream");
			MimeMap.Add(".jck", "application/liquidmotion");
			MimeMap.Add(".jcz", "application/liquidmotion");
			MimeMap.Add(".jfif", "image/pjpeg");
			MimeMap.Add(".jpb", "application/octet-stream");
			MimeMap.Add(".jpe", "image/jpeg");
			MimeMap.Add(".jpeg", "image/jpeg");
			// ".jpg", ".jpeg" and ".jpe" are separate keys with one value, so "IMG_01.JPG"
			// resolves here to "image/jpeg".
			MimeMap.Add(".jpg", "image/jpeg");
			MimeMap.Add(".js", "application/x-javascript");
			MimeMap.Add(".jsx", "text/jscript");
			MimeMap.Add(".latex", "application/x-latex");
			MimeMap.Add(".lit", "application/x-ms-reader");
			MimeMap.Add(".lpk", "application/octet-stream");
			MimeMap.Add(".lsf", "video/x-la-asf");
			MimeMap.Add(".lsx", "video/x-la-asf");
			MimeMap.Add(".lzh", "application/octet-stream");
			MimeMap.Add(".m13", "application/x-msmediaview");
			MimeMap.Add(".m14", "application/x-msmediaview");
			MimeMap.Add(".m1v", "video/mpeg");
			MimeMap.Add(".m3u", "audio/x-mpegurl");
			MimeMap.Add(".man", "application/x-troff-man");
			MimeMap.Add(".manifest", "application/x-ms-manifest");
			MimeMap.Add(".map", "text/plain");
			MimeMap.Add(".mdb", "application/x-msaccess");
			MimeMap.Add(".mdp", "application/octet-stream");
			MimeMap.Add(".me", "application/x-troff-me");
			MimeMap.Add(".mht", "message/rfc822");
			MimeMap.Add(".mhtml", "message/rfc822");
			MimeMap.Add(".mid", "audio/mid");
			MimeMap.Add(".midi", "audio/mid");
			MimeMap.Add(".mix", "application/octet-stream");
			MimeMap.Add(".mmf", "application/x-smaf");
			MimeMap.Add(".mno", "text/xml");
			MimeMap.Add(".mny", "application/x-msmoney");
			MimeMap.Add(".mov", "video/quicktime");
			MimeMap.Add(".movie", "video/x-sgi-movie");
			MimeMap.Add(".mp2", "video/mpeg");
			MimeMap.Add(".mp3", "audio/mpeg");
			MimeMap.Add(".mpa", "video/mpeg");
			MimeMap.Add(".mpe", "video/mpeg");
			MimeMap.Add(".mpeg", "video/mpeg");
			MimeMap.Add(".mpg", "video/mpeg");
			MimeMap.Add(".mpp", "application/vnd.ms-project");
			MimeMap.Add(".mpv2", "video/mpeg");
			MimeMap.Add(".ms", "application/x-troff-ms");
			MimeMap.Add(".msi", "application/octet-stream");
			MimeMap.Add(".mso", "application/octet-stream");
			MimeMap.Add(".mvb", "application/x-msmediaview");
			MimeMap.Add(".mvc", "application/x-miva-compiled");
			MimeMap.Add(".nc", "application/x-netcdf");
			MimeMap.Add(".nsc", "video/x-ms-asf");
			MimeMap.Add(".nws", "message/rfc822");
			MimeMap.Add(".ocx", "application/octet-stream");
			MimeMap.Add(".oda", "application/oda");
			MimeMap.Add(".odc", "text/x-ms-odc");
			MimeMap.Add(".ods", "application/oleobject");
			MimeMap.Add(".one", "application/onenote");
			MimeMap.Add(".onea", "application/onenote");
			MimeMap.Add(".onetoc", "application/onenote");
			MimeMap.Add(".onetoc2", "application/onenote");
			MimeMap.Add(".onetmp", "application/onenote");
			MimeMap.Add(".onepkg", "application/onenote");
			MimeMap.Add(".osdx", "application/opensearchdescription+xml");
			MimeMap.Add(".p10", "application/pkcs10");
			MimeMap.Add(".p12", "application/x-pkcs12");
			MimeMap.Add(".p7b", "application/x-pkcs7-certificates");
			MimeMap.Add(".p7c", "application/pkcs7-mime");
			MimeMap.Add(".p7m", "application/pkcs7-mime");
			MimeMap.Add(".p7r", "application/x-pkcs7-certreqresp");
			MimeMap.Add(".p7s", "application/pkcs7-signature");
			MimeMap.Add(".pbm", "image/x-portable-bitmap");
			MimeMap.Add(".pcx", "application/octet-stream");
			MimeMap.Add(".pcz", "application/octet-stream");
			MimeMap.Add(".pdf", "application/pdf");
			MimeMap.Add(".pfb", "application/octet-stream");
			MimeMap.Add(".pfm", "application/octet-stream");
			MimeMap.Add(".pfx", "application/x-pkcs12");
			MimeMap.Add(".pgm", "image/x-portable-graymap");
			MimeMap.Add(".pko", "application/vnd.ms-pki.pko");
			MimeMap.Add(".pma", "application/x-perfmon");
			MimeMap.Add(".pmc", "application/x-perfmon");
			MimeMap.Add(".pml", "application/x-perfmon");
			MimeMap.Add(".pmr", "application/x-perfmon");
			MimeMap.Add(".pmw", "application/x-perfmon");
			MimeMap.Add(".png", "image/png");
			MimeMap.Add(".pnm", "image/x-portable-anymap");
			MimeMap.Add(".pnz", "image/png");
			MimeMap.Add(".pot", "application/vnd.ms-powerpoint");
			MimeMap.Add(".potm", "application/vnd.ms-powerpoint.template.macroEnabled.12");
			MimeMap.Add(".potx", "application/vnd.openxmlformats-officedocument.presentationml.template");
			MimeMap.Add(".ppam", "application/vnd.ms-powerpoint.addin.macroEnabled.12");
			MimeMap.Add(".ppm", "image/x-portable-pixmap");
			MimeMap.Add(".pps", "application/vnd.ms-powerpoint");
			MimeMap.Add(".ppsm", "application/vnd.ms-powerpoint.slideshow.macroEnabled.12");
			MimeMap.Add(".ppsx", "application/vnd.openxmlformats-officedocument.presentationml.slideshow");
			MimeMap.Add(".ppt", "application/vnd.ms-powerpoint");
			MimeMap.Add(".pptm", "application/vnd.ms-powerpoint.presentation.macroEnabled.12");
			MimeMap.Add(".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation");
			MimeMap.Add(".prf", "application/pics-rules");
			MimeMap.Add(".prm", "application/octet-stream");
			MimeMap.Add(".prx", "application/octet-stream");
			MimeMap.Add(".ps", "application/postscript");
			MimeMap.Add(".psd", "application/octet-stream");
			MimeMap.Add(".psm", "application/octet-stream");
			MimeMap.Add(".psp", "application/octet-stream");
			MimeMap.Add(".pub", "application/x-mspublisher");
			MimeMap.Add(".qt", "video/quicktime");
			MimeMap.Add(".qtl", "application/x-quicktimeplayer");
			MimeMap.Add(".qxd", "application/octet-stream");
			MimeMap.Add(".ra", "audio/x-pn-realaudio");
			MimeMap.Add(".ram", "audio/x-pn-realaudio");
			MimeMap.Add(".rar", "application/octet-stream");
			MimeMap.Add(".ras", "image/x-cmu-raster");
			MimeMap.Add(".rf", "image/vnd.rn-realflash");
			MimeMap.Add(".rgb", "image/x-rgb");
			MimeMap.Add(".rm", "application/vnd.rn-realmedia");
			MimeMap.Add(".rmi", "audio/mid");
			MimeMap.Add(".roff", "application/x-troff");
			MimeMap.Add(".rpm", "audio/x-pn-realaudio-plugin");
			MimeMap.Add(".rtf", "application/rtf");
			MimeMap.Add(".rtx", "text/richtext");
			MimeMap.Add(".scd", "application/x-msschedule");
			MimeMap.Add(".sct", "text/scriptlet");
			MimeMap.Add(".sea", "application/octet-stream");
			MimeMap.Add(".setpay", "application/set-payment-initiation");
			MimeMap.Add(".setreg", "application/set-registration-initiation");
			MimeMap.Add(".sgml", "text/sgml");
			MimeMap.Add(".sh", "application/x-sh");
			MimeMap.Add(".shar", "application/x-shar");
			MimeMap.Add(".sit", "application/x-stuffit");
			MimeMap.Add(".sldm", "application/vnd.ms-powerpoint.slide.macroEnabled.12");
			MimeMap.Add(".sldx", "application/vnd.openxmlformats-officedocument.presentationml.slide");
			MimeMap.Add(".smd", "audio/x-smd");
			MimeMap.Add(".smi", "application/octet-stream");
			MimeMap.Add(".smx", "audio/x-smd");
			MimeMap.Add(".smz", "audio/x-smd");
			MimeMap.Add(".snd", "audio/basic");
			MimeMap.Add(".snp", "application/octet-stream");
			MimeMap.Add(".spc", "application/x-pkcs7-certificates");
			MimeMap.Add(".spl", "application/futuresplash");
			MimeMap.Add(".src", "application/x-wais-source");
			MimeMap.Add(".ssm", "application/streamingmedia");
			MimeMap.Add(".sst", "application/vnd.ms-pki.certstore");
			MimeMap.Add(".stl", "application/vnd.ms-pki.stl");
			MimeMap.Add(".sv4cpio", "application/x-sv4cpio");
			MimeMap.Add(".sv4crc", "application/x-sv4crc");
			MimeMap.Add(".swf", "application/x-shockwave-flash");
			MimeMap.Add(".t", "application/x-troff");
			MimeMap.Add(".tar", "application/x-tar");
			MimeMap.Add(".tcl", "application/x-tcl");
			MimeMap.Add(".tex", "application/x-tex");
			MimeMap.Add(".texi", "application/x-texinfo");
			MimeMap.Add(".texinfo", "application/x-texinfo");
			// A key of its own whose value differs from ".gz", so the result follows the name and
			// not the content: "a.tgz" gives "application/x-compressed".
			MimeMap.Add(".tgz", "application/x-compressed");
			MimeMap.Add(".thmx", "application/vnd.ms-officetheme");
			MimeMap.Add(".thn", "application/octet-stream");
			MimeMap.Add(".tif", "image/tiff");
			MimeMap.Add(".tiff", "image/tiff");
			MimeMap.Add(".toc", "application/octet-stream");
			MimeMap.Add(".tr", "application/x-troff");
			MimeMap.Add(".trm", "application/x-msterminal");
			MimeMap.Add(".tsv", "text/tab-separated-values");
			MimeMap.Add(".ttf", "application/octet-stream");
			MimeMap.Add(".txt", "text/plain");
			MimeMap.Add(".u32", "application/octet-stream");
			MimeMap.Add(".uls", "text/iuls");
			MimeMap.Add(".ustar", "application/x-ustar");
			MimeMap.Add(".vbs", "text/vbscript");
			MimeMap.Add(".vcf", "text/x-vcard");
			MimeMap.Add(".vcs", "text/plain");
			MimeMap.Add(".vdx", "application/vnd.ms-visio.viewer");
			MimeMap.Add(".vml", "text/xml");
			MimeMap.Add(".vsd", "application/vnd.visio");
			MimeMap.Add(".vss", "application/vnd.visio");
			MimeMap.Add(".vst", "application/vnd.visio");
			MimeMap.Add(".vsto", "application/x-ms-vsto");
			MimeMap.Add(".vsw", "application/vnd.visio");
			MimeMap.Add(".vsx", "application/vnd.visio");
			MimeMap.Add(".vtx", "application/vnd.visio");
			MimeMap.Add(".wav", "audio/wav");
			MimeMap.Add(".wax", "audio/x-ms-wax");
			MimeMap.Add(".wbmp", "image/vnd.wap.wbmp");
			MimeMap.Add(".wcm", "application/vnd.ms-works");
			MimeMap.Add(".wdb", "application/vnd.ms-works");
			MimeMap.Add(".wks", "application/vnd.ms-works");
			MimeMap.Add(".wm", "video/x-ms-wm");
			MimeMap.Add(".wma", "audio/x-ms-wma");
			MimeMap.Add(".wmd", "application/x-ms-wmd");
			MimeMap.Add(".wmf", "application/x-msmetafile");
			MimeMap.Add(".wml", "text/vnd.wap.wml");
			MimeMap.Add(".wmlc", "application/vnd.wap.wmlc");
			MimeMap.Add(".wmls", "text/vnd.wap.wmlscript");
			MimeMap.Add(".wmlsc", "application/vnd.wap.wmlscriptc");
			MimeMap.Add(".wmp", "video/x-ms-wmp");
			MimeMap.Add(".wmv", "video/x-ms-wmv");
			MimeMap.Add(".wmx", "video/x-ms-wmx");
			MimeMap.Add(".wmz", "application/x-ms-wmz");
			MimeMap.Add(".wps", "application/vnd.ms-works");
			MimeMap.Add(".wri", "application/x-mswrite");
			MimeMap.Add(".wrl", "x-world/x-vrml");
			MimeMap.Add(".wrz", "x-world/x-vrml");
			MimeMap.Add(".wsdl", "text/xml");
			MimeMap.Add(".wvx", "video/x-ms-wvx");
			MimeMap.Add(".x", "application/directx");
			MimeMap.Add(".xaf", "x-world/x-vrml");
			MimeMap.Add(".xaml", "application/xaml+xml");
			MimeMap.Add(".xap", "application/x-silverlight-app");
			MimeMap.Add(".xbap", "application/x-ms-xbap");
			MimeMap.Add(".xbm", "image/x-xbitmap");
			MimeMap.Add(".xdr", "text/plain");
			MimeMap.Add(".xla", "application/vnd.ms-excel");
			MimeMap.Add(".xlam", "application/vnd.ms-excel.addin.macroEnabled.12");
			MimeMap.Add(".xlc", "application/vnd.ms-excel");
			MimeMap.Add(".xlm", "application/vnd.ms-excel");
			MimeMap.Add(".xls", "application/vnd.ms-excel");
			MimeMap.Add(".xlsb", "application/vnd.ms-excel.sheet.binary.macroEnabled.12");
			MimeMap.Add(".xlsm", "application/vnd.ms-excel.sheet.macroEnabled.12");
			// Example: "Budget.XLSX" matches this key ignoring case and yields the spreadsheetml
			// sheet type.
			MimeMap.Add(".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
			MimeMap.Add(".xlt", "application/vnd.ms-excel");
			MimeMap.Add(".xltm", "application/vnd.ms-excel.template.macroEnabled.12");
			MimeMap.Add(".xltx", "application/vnd.openxmlformats-officedocument.spreadsheetml.template");
			MimeMap.Add(".xlw", "application/vnd.ms-excel");
			MimeMap.Add(".xml", "text/xml");
			MimeMap.Add(".xof", "x-world/x-vrml");
			MimeMap.Add(".xpm", "image/x-xpixmap");
			MimeMap.Add(".xps", "application/vnd.ms-xpsdocument");
			MimeMap.Add(".xsd", "text/xml");
			MimeMap.Add(".xsf", "text/xml");
			MimeMap.Add(".xsl", "text/xml");
			MimeMap.Add(".xslt", "text/xml");
			MimeMap.Add(".xsn", "application/octet-stream");
			MimeMap.Add(".xtp", "application/octet-stream");
			MimeMap.Add(".xwd", "image/x-xwindowdump");
			MimeMap.Add(".z", "application/x-compress");
			// To support a new extension, add one Add line with a dot-prefixed key that no
			// existing key matches in any letter case.
			MimeMap.Add(".zip", "application/x-zip-compressed");
			MimeMap.Add(".*", "application/octet-stream");
		}
	}
}
