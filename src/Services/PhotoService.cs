/*
 * Fetches photo categories from a web API and uploads photos to it, sending a bearer token read
 * from secure storage with each request. Before upload, the image is re-encoded as a JPEG whose
 * longer edge is at most 1024 pixels. It is then posted as multipart form data along with the
 * category, taken date and optional remarks. A non-success upload status returns null instead of
 * throwing.
 */
using VELVELIA.Mobile.Models;
using Microsoft.Maui.Storage;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using SkiaSharp;

namespace VELVELIA.Mobile.Services
{
    public class PhotoService
    {
        private readonly HttpClient _httpClient;

        public PhotoService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        private async Task SetAuthHeaderAsync()
        {
            var token = await SecureStorage.GetAsync("token");
            // The shared client's default header is overwritten on every call, so each request
            // carries whatever token is stored at that moment.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        }

        public async Task<List<PhotographCategoryItem>> GetCategoriesAsync()
        {
            await SetAuthHeaderAsync();
            // A null JSON body becomes an empty list, so callers never get null.
            return await _httpClient.GetFromJsonAsync<List<PhotographCategoryItem>>("api/Photos/categories") ?? new();
        }

        public async Task<PhotoUploadResponseDto?> UploadPhotoAsync(Stream imageStream, int categoryId, string? remarks, DateOnly takenDate)
        {
            await SetAuthHeaderAsync();

            using var compressedStream = CompressImage(imageStream);

            using var content = new MultipartFormDataContent();
            // Writing the JPEG leaves the position at the end; without this rewind, StreamContent
            // would send an empty file.
            compressedStream.Position = 0;

            var fileContent = new StreamContent(compressedStream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

            // A random hex GUID name gives each upload a distinct file name.
            content.Add(fileContent, "photo", $"{Guid.NewGuid():N}.jpg");
            content.Add(new StringContent(categoryId.ToString()), "categoryId");
            content.Add(new StringContent(takenDate.ToString("yyyy-MM-dd")), "takenDate");
            // Empty or whitespace-only remarks are left out of the form entirely.
            if (!string.IsNullOrWhiteSpace(remarks))
                content.Add(new StringContent(remarks), "remarks");

            var response = await _httpClient.PostAsync("api/Photos/upload", content);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadFromJsonAsync<PhotoUploadResponseDto>();
        }

        // ---- Compression: downscale to fit 1024px max edge, encode as JPEG quality 75 ----

        private const int MaxDimension = 1024;  // long edge in pixels
        private const int JpegQuality = 75;     // 0-100

        private static MemoryStream CompressImage(Stream source)
        {
            // Wrapped so decoding leaves the caller's stream open for a retry after a failed upload.
            using var inputBitmap = SKBitmap.Decode(new SKManagedStream(source));

            // Scale down only if needed — never upscale.
            SKBitmap outputBitmap = inputBitmap;
            bool ownsBitmap = false;
            if (inputBitmap.Width > MaxDimension || inputBitmap.Height > MaxDimension)
            {
                // The smaller ratio keeps the aspect ratio. For example, 4000x3000 gives
                // min(0.256, 0.341) = 0.256, which resizes to 1024x768.
                double scale = Math.Min(
                    (double)MaxDimension / inputBitmap.Width,
                    (double)MaxDimension / inputBitmap.Height);

                var newInfo = new SKImageInfo(
                    (int)(inputBitmap.Width * scale),
                    (int)(inputBitmap.Height * scale));
                outputBitmap = inputBitmap.Resize(newInfo, SKFilterQuality.Medium);
                // Only the resized copy is disposed in finally, because the original is already
                // released by its using declaration.
                ownsBitmap = true;
            }

            try
            {
                using var image = SKImage.FromBitmap(outputBitmap);
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);

                // The caller owns this stream and must dispose it.
                var result = new MemoryStream();
                data.SaveTo(result);
                return result;
            }
            finally
            {
                if (ownsBitmap)
                    outputBitmap.Dispose();
            }
        }
    }
}
