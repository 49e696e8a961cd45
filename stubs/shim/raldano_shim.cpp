// Stand-in for libRALDANOScannerBridgeShim, the macOS native shim over Image Capture and Vision.
// Linux has neither, so scanners are folders under RALDANO_SCANNER_DIR (device.json and a feeder/
// folder whose image files are the paper), pages are written with Leptonica, OCR hands on to
// Tesseract and barcode reading to ZXing-C++. Every entry point returns 0 for success; text comes
// back NUL-terminated UTF-8, and a null or too small buffer sets `needed` and returns non-zero.
#define ZX_USE_UTF8
#include <algorithm>
#include <atomic>
#include <cctype>
#include <condition_variable>
#include <cstdlib>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <mutex>
#include <string>
#include <vector>

#include <leptonica/allheaders.h>
#include <nlohmann/json.hpp>
#include <tesseract/baseapi.h>
#include <ZXing/ReadBarcode.h>

namespace fs = std::filesystem;
using nlohmann::json;

namespace {

std::mutex g_lock;
std::mutex g_loop_lock;
std::condition_variable g_loop_stopped;
bool g_loop_stop = false;
bool g_browser_running = false;
std::string g_session_dir;  // folder of the open device, empty when no session
std::atomic<bool> g_cancel{false};
std::string g_scan_result = "{}";
std::string g_ocr_text;
std::string g_barcodes = "[]";

int copy_out(const std::string& text, char* buffer, int bufferLen, int* needed)
{
    int size = static_cast<int>(text.size()) + 1;
    if (needed) *needed = size;
    if (!buffer || bufferLen < size) return 1;
    std::memcpy(buffer, text.c_str(), size);
    return 0;
}

fs::path scanner_root()
{
    const char* dir = std::getenv("RALDANO_SCANNER_DIR");
    return dir ? fs::path(dir) : fs::path();
}

bool read_device(const fs::path& folder, json& device)
{
    std::ifstream in(folder / "device.json");
    if (!in) return false;
    device = json::parse(in, nullptr, false);
    return !device.is_discarded() && device.is_object();
}

// Every folder under the scanner root that holds a readable device.json, in name order.
std::vector<std::pair<fs::path, json>> devices()
{
    std::vector<std::pair<fs::path, json>> found;
    std::error_code ec;
    auto root = scanner_root();
    if (root.empty() || !fs::is_directory(root, ec)) return found;
    for (const auto& entry : fs::directory_iterator(root, ec)) {
        json device;
        if (entry.is_directory() && read_device(entry.path(), device)) found.emplace_back(entry.path(), device);
    }
    std::sort(found.begin(), found.end(), [](const auto& a, const auto& b) { return a.first < b.first; });
    return found;
}

// The paper in a feeder: its non-hidden files, in name order.
std::vector<fs::path> feeder_sheets(const std::string& deviceDir)
{
    std::vector<fs::path> sheets;
    std::error_code ec;
    for (const auto& entry : fs::directory_iterator(fs::path(deviceDir) / "feeder", ec))
        if (entry.is_regular_file() && entry.path().filename().string()[0] != '.') sheets.push_back(entry.path());
    std::sort(sheets.begin(), sheets.end());
    return sheets;
}

// A session whose device folder is gone belongs to an unplugged scanner.
bool session_alive()
{
    std::error_code ec;
    return !g_session_dir.empty() && fs::is_directory(g_session_dir, ec);
}

// One page as the requested colour (0 = 1-bit, 1 = 8-bit grey, else RGB) and resolution; the
// paper's own resolution is taken as 300 dpi when the file names none.
PIX* render_page(PIX* paper, int resolution, int pixelDataType)
{
    int sourceResolution = pixGetXRes(paper) > 0 ? pixGetXRes(paper) : 300;
    float scale = resolution > 0 ? static_cast<float>(resolution) / sourceResolution : 1.0f;
    PIX* scaled = scale == 1.0f ? pixClone(paper) : pixScale(paper, scale, scale);
    if (!scaled) return nullptr;
    PIX* page = pixelDataType == 0 ? pixConvertTo1(scaled, 128)
              : pixelDataType == 1 ? pixConvertTo8(scaled, 0)
                                   : pixConvertTo32(scaled);
    pixDestroy(&scaled);
    if (page) pixSetResolution(page, resolution, resolution);
    return page;
}

int file_format(const std::string& name, int depth)
{
    if (name == "jpeg") return IFF_JFIF_JPEG;
    if (name == "tiff") return depth == 1 ? IFF_TIFF_G4 : IFF_TIFF_ZIP;
    if (name == "bmp") return IFF_BMP;
    return IFF_PNG;
}

PIX* read_gray(const char* path)
{
    PIX* pix = pixRead(path);
    if (!pix) return nullptr;
    PIX* gray = pixConvertTo8(pix, 0);
    pixDestroy(&pix);
    return gray;
}

// ZXing's names as the Vision symbologies read: "PDF417" gives PDF_417, "QRCode" QR_CODE,
// "EAN-13" EAN_13.
std::string symbology_name(const std::string& name)
{
    std::string out;
    for (size_t i = 0; i < name.size(); ++i) {
        char c = name[i];
        bool wordStart = i > 0 && std::isupper(c) && i + 1 < name.size() && std::islower(name[i + 1]);
        bool digitsStart = i > 0 && std::isdigit(c) && std::isalpha(name[i - 1]);
        if ((wordStart || digitsStart) && out.back() != '_') out += '_';
        out += c == '-' ? '_' : static_cast<char>(std::toupper(c));
    }
    return out;
}

}  // namespace

extern "C" {

int raldano_main_loop_run()
{
    std::unique_lock<std::mutex> lock(g_loop_lock);
    g_loop_stopped.wait(lock, [] { return g_loop_stop; });
    return 0;
}

int raldano_main_loop_stop()
{
    std::lock_guard<std::mutex> lock(g_loop_lock);
    g_loop_stop = true;
    g_loop_stopped.notify_all();
    return 0;
}

int raldano_scanner_start()
{
    std::lock_guard<std::mutex> lock(g_lock);
    g_browser_running = true;
    return 0;
}

int raldano_scanner_stop()
{
    std::lock_guard<std::mutex> lock(g_lock);
    g_browser_running = false;
    g_session_dir.clear();
    return 0;
}

int raldano_scanner_is_running(int* running)
{
    std::lock_guard<std::mutex> lock(g_lock);
    *running = g_browser_running ? 1 : 0;
    return 0;
}

int raldano_scanner_device_count(int* count)
{
    *count = static_cast<int>(devices().size());
    return 0;
}

int raldano_scanner_devices_json(char* buffer, int bufferLen, int* needed)
{
    json list = json::array();
    for (const auto& [folder, device] : devices()) {
        list.push_back({{"id", device.value("id", folder.filename().string())},
                        {"name", device.value("name", folder.filename().string())},
                        {"usbVendorId", device.value("usbVendorId", 0)},
                        {"usbProductId", device.value("usbProductId", 0)},
                        {"serial", device.value("serial", "")},
                        {"moduleVersion", device.value("moduleVersion", "")}});
    }
    return copy_out(list.dump(), buffer, bufferLen, needed);
}

int raldano_scanner_open(const char* deviceId, int /*timeoutMs*/, int* status)
{
    for (const auto& [folder, device] : devices()) {
        if (device.value("id", folder.filename().string()) == deviceId) {
            std::lock_guard<std::mutex> lock(g_lock);
            g_session_dir = folder.string();
            *status = 0;
            return 0;
        }
    }
    *status = 1;
    return 1;
}

int raldano_scanner_close(int /*timeoutMs*/)
{
    std::lock_guard<std::mutex> lock(g_lock);
    g_session_dir.clear();
    return 0;
}

int raldano_scanner_session_open(int* open)
{
    std::lock_guard<std::mutex> lock(g_lock);
    *open = session_alive() ? 1 : 0;
    return 0;
}

int raldano_scanner_capabilities_json(char* buffer, int bufferLen, int* needed)
{
    std::string dir;
    {
        std::lock_guard<std::mutex> lock(g_lock);
        if (!session_alive()) { *needed = 0; return 1; }
        dir = g_session_dir;
    }
    json device;
    if (!read_device(dir, device)) return 1;
    json caps = {{"isFeeder", device.value("isFeeder", false)},
                 {"widthInches", device.value("widthInches", 0.0)},
                 {"heightInches", device.value("heightInches", 0.0)},
                 {"resolutions", device.value("resolutions", json::array())},
                 {"supportsDuplex", device.value("supportsDuplex", false)},
                 {"vendorFeatures", device.value("vendorFeatures", json::array())}};
    return copy_out(caps.dump(), buffer, bufferLen, needed);
}

int raldano_scanner_paper_loaded(int* loaded)
{
    std::lock_guard<std::mutex> lock(g_lock);
    if (!session_alive()) return 1;
    *loaded = feeder_sheets(g_session_dir).empty() ? 0 : 1;
    return 0;
}

int raldano_scanner_cancel()
{
    g_cancel = true;
    return 0;
}

int raldano_scanner_scan(int resolution, int pixelDataType, int /*bitDepth*/, int duplex, const char* outputDir,
                         int /*timeoutMs*/, const char* /*vendorFeaturesOn*/, const char* format)
{
    g_cancel = false;
    std::string dir;
    {
        std::lock_guard<std::mutex> lock(g_lock);
        dir = session_alive() ? g_session_dir : std::string();
    }

    json pages = json::array();
    std::string error;
    auto sheets = dir.empty() ? std::vector<fs::path>() : feeder_sheets(dir);
    if (dir.empty()) error = "No scanner session is open";
    else if (sheets.empty()) error = "No paper in the feeder";

    std::string formatName = format ? format : "png";
    for (size_t i = 0; i < sheets.size(); ++i) {
        // Cancel is honoured between sheets; in duplex a sheet is a front and a back.
        if (g_cancel && (!duplex || i % 2 == 0)) { error = "Scan cancelled"; break; }
        PIX* paper = pixRead(sheets[i].c_str());
        PIX* page = paper ? render_page(paper, resolution, pixelDataType) : nullptr;
        pixDestroy(&paper);
        if (!page) { error = "Could not read " + sheets[i].filename().string(); break; }

        char name[32];
        std::snprintf(name, sizeof name, "page-%04zu.%s", i + 1, formatName.c_str());
        auto path = fs::path(outputDir) / name;
        int written = pixWrite(path.c_str(), page, file_format(formatName, pixGetDepth(page)));
        pixDestroy(&page);
        if (written != 0) { error = "Could not write " + path.string(); break; }

        std::error_code ec;
        fs::remove(sheets[i], ec);
        pages.push_back(path.string());
    }

    json result = {{"pages", pages}};
    result["error"] = error.empty() ? json(nullptr) : json(error);
    std::lock_guard<std::mutex> lock(g_lock);
    g_scan_result = result.dump();
    return error.empty() ? 0 : 1;
}

int raldano_scanner_scan_result_json(char* buffer, int bufferLen, int* needed)
{
    std::lock_guard<std::mutex> lock(g_lock);
    return copy_out(g_scan_result, buffer, bufferLen, needed);
}

int raldano_image_dimensions(const char* imagePath, int* width, int* height)
{
    l_int32 format, w, h, bps, spp, iscmap;
    if (pixReadHeader(imagePath, &format, &w, &h, &bps, &spp, &iscmap) != 0) return 1;
    *width = w;
    *height = h;
    return 0;
}

int raldano_ocr_languages_json(char* buffer, int bufferLen, int* needed)
{
    tesseract::TessBaseAPI api;
    json list = json::array();
    if (api.Init(nullptr, "eng") == 0) {
        std::vector<std::string> languages;
        api.GetAvailableLanguagesAsVector(&languages);
        for (const auto& language : languages) list.push_back(language);
    }
    api.End();
    return copy_out(list.dump(), buffer, bufferLen, needed);
}

int raldano_ocr_recognize(const char* imagePath, const char* languages, int* lineCount)
{
    // "eng,deu" reads as Tesseract's "eng+deu".
    std::string tessLanguages = languages && *languages ? languages : "eng";
    std::replace(tessLanguages.begin(), tessLanguages.end(), ',', '+');

    PIX* pix = pixRead(imagePath);
    if (!pix) return 1;
    tesseract::TessBaseAPI api;
    if (api.Init(nullptr, tessLanguages.c_str()) != 0) { pixDestroy(&pix); return 2; }
    // A page holds blocks of text anywhere, as Vision reads it; the API's own default is one block.
    api.SetPageSegMode(tesseract::PSM_AUTO);
    api.SetImage(pix);
    if (pixGetXRes(pix) <= 0) api.SetSourceResolution(300);
    char* text = api.GetUTF8Text();
    std::string recognised = text ? text : "";
    delete[] text;
    api.End();
    pixDestroy(&pix);

    int lines = 0;
    size_t start = 0;
    while (start < recognised.size()) {
        size_t end = recognised.find('\n', start);
        if (end == std::string::npos) end = recognised.size();
        if (recognised.find_first_not_of(" \t\f\r", start) < end) ++lines;
        start = end + 1;
    }

    std::lock_guard<std::mutex> lock(g_lock);
    g_ocr_text = recognised;
    *lineCount = lines;
    return 0;
}

int raldano_ocr_result_text(char* buffer, int bufferLen, int* needed)
{
    std::lock_guard<std::mutex> lock(g_lock);
    return copy_out(g_ocr_text, buffer, bufferLen, needed);
}

int raldano_barcode_detect(const char* imagePath, int* count)
{
    PIX* gray = read_gray(imagePath);
    if (!gray) return 1;
    // Leptonica keeps pixels in 32-bit words; swapped, the bytes lie in pixel order.
    PIX* bytes = pixEndianByteSwapNew(gray);
    int width = pixGetWidth(gray), height = pixGetHeight(gray);
    ZXing::ImageView image(reinterpret_cast<const uint8_t*>(pixGetData(bytes)), width, height,
                           ZXing::ImageFormat::Lum, pixGetWpl(bytes) * 4);
    auto results = ZXing::ReadBarcodes(image);

    json list = json::array();
    for (const auto& result : results) {
        int minX = width, minY = height, maxX = 0, maxY = 0;
        for (const auto& point : result.position()) {
            minX = std::min(minX, point.x); maxX = std::max(maxX, point.x);
            minY = std::min(minY, point.y); maxY = std::max(maxY, point.y);
        }
        list.push_back({{"text", result.text()},
                        {"type", symbology_name(ZXing::ToString(result.format()))},
                        {"confidence", 1.0},
                        {"width", static_cast<double>(maxX - minX) / width},
                        {"height", static_cast<double>(maxY - minY) / height}});
    }
    pixDestroy(&bytes);
    pixDestroy(&gray);

    std::lock_guard<std::mutex> lock(g_lock);
    g_barcodes = list.dump();
    *count = static_cast<int>(list.size());
    return 0;
}

int raldano_barcode_result_json(char* buffer, int bufferLen, int* needed)
{
    std::lock_guard<std::mutex> lock(g_lock);
    return copy_out(g_barcodes, buffer, bufferLen, needed);
}

}  // extern "C"
