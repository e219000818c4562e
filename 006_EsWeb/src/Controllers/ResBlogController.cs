/*
 * Serves the Admin and Designer API for blog resource entries stored through ResBlogRepo: listing
 * with optional filters, fetching one, saving, deleting and reordering. Reads pull their arguments
 * from Request, turn each stored image server path into a URL, and return an anonymous projection
 * of fixed fields. Saves work the other way, turning an incoming image URL back into a server path
 * before persisting.
 */
using EsWeb.Models;
using Microsoft.AspNetCore.Mvc;
using CLDBCommon;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace EsWeb.Controllers
{
    [MobileDgn(new string[] { }, Roles = "Admin,Designer")]
    public class ResBlogController : iESWebBaseApiController
    {
        // OrdNum is set to the 1-based position in GetAll's order before any filter runs, so
        // numbers reflect the full list. For example, if only the third stored entry has Kind "x",
        // filtering by "x" returns it with OrdNum 3, not 1.
        public ApiResult GetList()
        {
            var kind = Request["kind"];
            var match = Request["match"];

            var all = new ResBlogRepo(st).GetAll();
            for (int i = 0; i < all.Count; i++)
            {
                all[i].OrdNum = i + 1;

                if (!string.IsNullOrWhiteSpace(all[i].Img))
                {
                    all[i].Img = ServerFilePathToUrl(all[i].Img);
                }
            }
            if(!string.IsNullOrWhiteSpace(kind))
            {
                all = all.Where(o => o.Kind == kind).ToList();
            }
            if (!string.IsNullOrWhiteSpace(match))
            {
                // Matching is a case-sensitive substring test on Title only.
                all = all.Where(o => o.Title.Contains(match)).ToList();

            }
            // The projection limits the response to these nine fields, whatever else ResBlog
            // carries.
            return Api(all.Select(o => new { o.Body, o.Img, o.Kind, o.OrdNum, o.ResId, o.ResType, o.SubTitle, o.Title, o.Url }));
        }

        public ApiResult GetBlog()
        {
            var resId = ConvertHelper.ToInt32(Request["ResId"]);
            var blog = new ResBlogRepo(st).GetOne(resId);
            if (!string.IsNullOrWhiteSpace(blog.Img))
            {
                blog.Img = ServerFilePathToUrl(blog.Img);
            }
            return Api(new { blog.Body, blog.Img, blog.Kind, blog.OrdNum, blog.ResId, blog.ResType, blog.SubTitle, blog.Title, blog.Url });
        }

        // A failed delete reports the repository's error through EchoError before the empty Api
        // result is returned.
        public ApiResult DelBlog()
        {
            var resId = ConvertHelper.ToInt32(Request["ResId"]);
            var repo = new ResBlogRepo(st);
            if (!repo.Delete(resId))
            {
                EchoError(repo);
            }
            return Api();
        }

        public ApiResult SaveBlog()
        {
            // A ResId above zero loads the existing entry for update; zero, or any value
            // ConvertHelper turns into zero, starts a new ResBlog.
            var resId = ConvertHelper.ToInt32(Request["ResId"]);
            var repo = new ResBlogRepo(st);
            var blog = resId > 0 ? repo.GetOne(resId) : new ResBlog();
            if (ConvertHelper.ToInt32(Request["saveBody"]) == 1)//说明留空即清空
            {
                blog.Body = ConvertHelper.ToString(HttpUtility.UrlDecode(Request["Body"]));
            }
            var img = ConvertHelper.ToString(Request["Img"]);
            // A relative chart path gains a leading slash before conversion, so "chart/a.png"
            // becomes "/chart/a.png". An empty Img is stored as an empty string rather than
            // converted.
            if (img.StartsWith("chart/"))
            {
                img = "/" + img;
            }
            blog.Img = string.IsNullOrWhiteSpace(img) ? "" : UrlToServerFilePath(img);
            // Every remaining field is overwritten with whatever the request carries for it, so a
            // field left out of the post does not keep its stored value.
            blog.OrdNum = ConvertHelper.ToInt32(Request["OrdNum"]);
            blog.SubTitle = Request["SubTitle"];
            blog.Title = Request["Title"];
            blog.Kind = Request["Kind"];
            blog.ResType = (BlogType)ConvertHelper.ToInt32(Request["ResType"]);
            blog.Url = Request["Url"];

            if (!repo.Save(blog))
            {
                EchoError(repo);
            }
            return Api();
        }
        public ApiResult SetOrd()
        {
            // postStr is a JSON list of which only ResId and OrdNum are used. Each stored entry
            // with a matching ResId takes the posted OrdNum and is saved on its own. Posted ids
            // that match no stored entry are ignored.
            var postStr = ConvertHelper.ToJsonObj<List<ResBlog>>(Request["postStr"]);
            if (postStr.Count > 0)
            {
                var repo = new ResBlogRepo(st);
                var all = repo.GetAll();
                foreach (var blog in all)
                {
                    var blog1 = postStr.FirstOrDefault(o => o.ResId == blog.ResId);
                    if (blog1 != null)
                    {
                        blog.OrdNum = blog1.OrdNum;
                        if (!repo.Save(blog))
                        {
                            EchoError(repo);
                        }
                    }
                }
            }
            return Api();
        }
    }
}
