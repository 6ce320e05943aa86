// Stand-in for the MimeMapping package, which NuGet does not serve here: only the GetMimeMapping that rpkitool calls,
// handing on to the served MimeTypesMap package.
using HeyRed.Mime;

namespace MimeMapping {

    public static class MimeUtility {

        public static string GetMimeMapping(string file) {
            return MimeTypesMap.GetMimeType(file);
        }
    }
}
