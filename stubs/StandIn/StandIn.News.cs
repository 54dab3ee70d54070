// News: stands for the Telegram channel's public web preview (t.me/s/allalia), rendered on each
// request from stubs/data/news-posts.json; for the project site's announcements JSON, from
// stubs/data/news-announcements.json; for the site's media folder (/media/<name>), which draws a
// picture; and for an outside media host (/images/<name>), which refuses requests without a
// Referer (hotlink protection), so the launcher fetches the same picture through the site.
using System.Net;
using System.Text;
using System.Text.Json;

static partial class StandIn
{
    sealed record ChannelPost(int Id, DateTimeOffset Date, string Text);

    static partial void MapNews()
    {
        Routes["GET /s/allalia"] = context => Reply(context, 200, "text/html", ChannelPage());
        Routes["GET /api/announcements"] = context => Json(context, File.ReadAllText(Data("news-announcements.json")));
        Routes["GET /media/news.bmp"] = context => Reply(context, 200, "image/bmp", Picture());
        Routes["GET /images/news.bmp"] = context => context.Request.UrlReferrer is null
            ? Reply(context, 403, "text/plain", "hotlinking is not allowed")
            : Reply(context, 200, "image/bmp", Picture());
    }

    /// <summary>The preview page: one message wrap per post, in the data file's order.</summary>
    static string ChannelPage()
    {
        var posts = JsonSerializer.Deserialize<ChannelPost[]>(File.ReadAllText(Data("news-posts.json")), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        var page = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>allalia</title></head><body>\n<section class=\"tgme_channel_history\">\n");
        foreach (var post in posts)
        {
            string text = WebUtility.HtmlEncode(post.Text).Replace("\n", "<br/>");
            page.Append($"<div class=\"tgme_widget_message_wrap\"><div class=\"tgme_widget_message\" data-post=\"allalia/{post.Id}\">")
                .Append($"<div class=\"tgme_widget_message_text\" dir=\"auto\">{text}</div>")
                .Append($"<a class=\"tgme_widget_message_date\" href=\"https://t.me/allalia/{post.Id}\"><time datetime=\"{post.Date:yyyy-MM-ddTHH:mm:sszzz}\">{post.Date:HH:mm}</time></a></div></div>\n");
        }
        return page.Append("</section>\n</body></html>").ToString();
    }

    /// <summary>A 328×169 24-bit BMP: a dark gradient crossed by orange stripes.</summary>
    static byte[] Picture()
    {
        const int width = 328, height = 169, row = width * 3 + 3 & ~3;
        var bytes = new byte[54 + row * height];
        void Put(int offset, int value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        bytes[0] = (byte)'B'; bytes[1] = (byte)'M';
        Put(2, bytes.Length); Put(10, 54); Put(14, 40); Put(18, width); Put(22, height);
        bytes[26] = 1; bytes[28] = 24; Put(34, row * height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int at = 54 + y * row + x * 3, shade = 20 + 40 * y / height;
                bool stripe = (x + y) % 60 < 12;
                bytes[at] = (byte)(stripe ? 36 : shade + 6); bytes[at + 1] = (byte)(stripe ? 106 : shade); bytes[at + 2] = (byte)(stripe ? 255 : shade);
            }
        return bytes;
    }
}
