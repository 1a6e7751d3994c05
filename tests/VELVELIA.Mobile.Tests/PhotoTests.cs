/*
 * Tests the photo page: categories loaded from the server, a photo taken through the device's
 * camera command, and its upload with category, date and remarks, checked against
 * ServerState.Photos. Picture draws a JPEG with SkiaSharp into the data folder, and the camera
 * command then hands that file to Take Photo. SKBitmap.Decode reads the uploaded bytes back to
 * check the size the app sent.
 */
using SkiaSharp;
using VELVELIA.StubServer;

namespace VELVELIA.Mobile.Tests;

public class PhotoTests : AppTest
{
    /// <summary>
    /// The category picker's items as the device prints them, in the server's order. Broodstock
    /// arrives as category 2 and Production Tanks as category 3.
    /// </summary>
    const string Categories = "[Hatchery Overview | Broodstock | Production Tanks | Seed Distribution]";

    /// <summary>A JPEG of the given size in the data folder, for the device's camera.</summary>
    string Picture(int width, int height)
    {
        // The size in the file name keeps pictures of different sizes apart.
        var path = Path.Combine(DataFolder, $"shot-{width}x{height}.jpg");
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.SteelBlue);
            using var paint = new SKPaint { Color = SKColors.Orange };
            // The radius follows the shorter side, so the circle fits in any picture size.
            canvas.DrawCircle(width / 2f, height / 2f, Math.Min(width, height) / 3f, paint);
        }
        using var image = SKImage.FromBitmap(bitmap);
        // The image is encoded as JPEG at quality 95.
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void CategoriesComeFromTheServerAndFailWithoutAValidToken()
    {
        ReachHome();
        var page = Do("tap Photos");
        Assert.Contains($"picker \"Category\": -  {Categories}", page);
        Assert.DoesNotContain("Failed to load categories.", page);

        // The server forgets every sign-in (as after its restart): the token the app holds is refused.
        Do("back");
        State.Tokens.Clear();
        page = Do("tap Photos");
        Assert.Contains("picker \"Category\": -  []", page);
        Assert.Contains("Failed to load categories.", page);
    }

    [Fact]
    public void ATakenPhotoShowsUploadWhichWaitsForACategory()
    {
        ReachHome();
        var page = Do("tap Photos", "camera none", "tap Take Photo");
        Assert.DoesNotContain("Upload Photo", page);   // the user cancelled the camera

        page = Do($"camera {Picture(640, 480)}", "tap Take Photo");
        Assert.Contains("button Upload Photo (disabled)", page);
        Assert.Contains("'Upload Photo' is disabled", Do("tap Upload Photo"));
        // The taken photo is copied into the Cache folder as IMG_*.jpg. There is exactly one,
        // because the cancelled capture wrote none.
        Assert.Single(Directory.GetFiles(Path.Combine(DataFolder, "Cache"), "IMG_*.jpg"));

        page = Do("pick Category Broodstock");
        // The trailing newline shows that the button line no longer ends in "(disabled)".
        Assert.Contains("button Upload Photo\n", page);
        Assert.Empty(State.Photos);
    }

    [Fact]
    public void UploadSendsAScaledJpegWithItsDetailsAndResetsTheForm()
    {
        ReachHome();
        Do("tap Photos", $"camera {Picture(3000, 2000)}", "tap Take Photo",
            "pick Category Production Tanks", "date #2 2026-01-15", "type Remarks Tank 2 after cleaning");
        var page = Do("tap Upload Photo");

        var photo = Assert.Single(State.Photos);
        Assert.Equal((3, new DateOnly(2026, 1, 15), "Tank 2 after cleaning"), (photo.CategoryId, photo.TakenDate, photo.Remarks));
        using (var stored = SKBitmap.Decode(photo.Bytes))
            Assert.Equal((1024, 682), (stored.Width, stored.Height));
        Assert.EndsWith(".jpg", photo.FileName);
        // The size in KB rounds up, so a 1025-byte photo reads as 2 KB.
        Assert.Contains($"Uploaded successfully ({(photo.Size + 1023) / 1024} KB).", page);
        // After success the form is reset: the categories are offered again with none chosen, the
        // remarks are empty and the upload button is gone.
        Assert.Contains($"picker \"Category\": -  {Categories}", page);
        Assert.Contains("editor \"Remarks\": \n", page);
        Assert.DoesNotContain("Upload Photo", page);
    }

    [Fact]
    public void AFailedUploadKeepsThePhotoAndASmallPhotoIsSentUnscaled()
    {
        ReachHome();
        Do("tap Photos", $"camera {Picture(400, 300)}", "tap Take Photo", "pick Category Broodstock", "type Remarks Pair 4");

        // The server drops the category the page offers, so it refuses the upload.
        var broodstock = State.PhotoCategories.Single(c => c.Id == 2);
        State.PhotoCategories.Remove(broodstock);
        var page = Do("tap Upload Photo");
        Assert.Contains("Upload failed. Please try again.", page);
        Assert.Contains("button Upload Photo\n", page);
        // A failed upload keeps the photo, category and remarks, so the user can simply tap again.
        Assert.Contains("editor \"Remarks\": Pair 4", page);
        Assert.Empty(State.Photos);

        State.PhotoCategories.Add(broodstock);
        page = Do("tap Upload Photo");
        var photo = Assert.Single(State.Photos);
        Assert.Equal((2, "Pair 4"), (photo.CategoryId, photo.Remarks));
        using (var stored = SKBitmap.Decode(photo.Bytes))
            Assert.Equal((400, 300), (stored.Width, stored.Height));
        Assert.Contains("Uploaded successfully (", page);
    }
}
