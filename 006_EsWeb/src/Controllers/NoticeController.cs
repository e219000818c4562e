/*
 * Serves notices stored through ESNoticeRepo. Index and List allow anonymous access: they open
 * their own connection for the db argument with GetConnBeforeLogin, and a finally block always
 * closes it. The other actions connect their repository with the inherited st. List fills the
 * #LIST# placeholder with one encoded list item per notice, and the embedded script then pages and
 * auto-scrolls those items. Most editing actions pass a failed repository result to EchoError
 * before returning Api.
 */
using Microsoft.AspNetCore.Authorization;
using System.Text;
using System.Net;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;
namespace EsWeb.Controllers
{
    [Auth]
    public class NoticeController: BaseApiController
    {
        [AllowAnonymous]
        public ApiResult Index(string id, string db)
        {
            // The connection is opened with an empty first argument, zero and the caller's db. The
            // finally block closes it even when loading or projection fails.
            var st = GetConnBeforeLogin("", 0, db);
            try
            {
                st.db = db;
                var repo = new ESNoticeRepo();
                repo.Connect(st);
                var model = repo.GetOne(id);
                if (model == null) EchoError(repo);
                // Only title, content and creation time go out, so other notice fields stay out of
                // this anonymous response.
                return Api(new
                {
                    model.Title,
                    model.Content,
                    model.CreTime
                });
            }
            finally
            {
                CloseConnBeforeLogin(st);
            }

        }
        [AllowAnonymous]
        [HttpGet]
        public ContentResult List(string db)
        {
            // The script moves the server-rendered items into an array and shows them through a
            // sliding window of size 20. For example, with 50 items and pos 40, next takes items
            // 40 to 49, pos becomes 10, and items 0 to 9 are appended to wrap around. Once more
            // than 40 nodes are shown, the oldest 20 are removed. Fewer than 20 items are shown
            // once, with no paging. Hovering stops the 100 ms scroll step.
            var tp = @"<html>
<head>
    <meta charset=""utf-8"">
    <style type=""text/css"">
        body { height: 100%; margin: 0 20px; padding: 0px; }
        ul { list-style: none; padding: 0; margin: 0; }
        .msg { height: 100%; line-height: 1.5em; }
        #scroll-list { height: 100%; overflow-y: hidden; }
        .msg .link { cursor: pointer; }
        .msg .link .time { color: peru; }
    </style>
</head>
<body scroll=""no"">
    <div class=""msg"">
        <div id=""scroll-list"">
#LIST#
        </div>
    </div>
    <script lang=""javascript"">
        var stop = false;
        var list = [];
        var size = 20;
        var pos = 0;
        var li = null;
        var items = [];
        function nextpage() {
            if (items.length < size) {
                list = items;
                for (var i = 0; i < list.length; i++)
                    li.appendChild(list[i].cloneNode(true));
                return;
            }
            if (pos + size > items.length) {
                var next = items.slice(pos, items.length);
                pos = size - next.length;
                var tmp = items.slice(0, pos);
                for (var i = 0; i < tmp.length; i++)
                    next.push(tmp[i]);
                for (var i = 0; i < next.length; i++)
                    li.appendChild(next[i].cloneNode(true));
                if (li.childNodes.length > size * 2) {
                    for (var i = 0; i < size; i++)
                        li.removeChild(li.childNodes[0]);
                }
                setHalfScroll();
            } else {
                var next = items.slice(pos, pos + size);
                for (var i = 0; i < next.length; i++)
                    li.appendChild(next[i].cloneNode(true));
                if (li.childNodes.length > size * 2) {
                    for (var i = 0; i < size; i++)
                        li.removeChild(li.childNodes[0]);
                }
                pos += size;
                setHalfScroll();
            }
        }
        function setHalfScroll() {
            setTimeout(function () {
                if (li.childNodes.length == size * 2) {
                    var el = document.getElementById(""scroll-list"");
                    el.scrollTop = el.scrollHeight / 2 - el.offsetHeight;
                }
            }, 0);
        }
        function popwin(type, id, app) {
            if (type == 0) {
                window.open(""./#/notices?app="" + app + ""&id="" + id);
            } else {
                window.open(""rep-case#/notice/"" + id);
            }
        }
        function start() {
            li = document.getElementById(""scroll-list-ul"");
            li.onmouseover = function () {
                stop = true;
            }
            li.onmouseleave = function () {
                stop = false;
            }
            for (var i = 0; i < li.childNodes.length; i++) {
                items.push(li.childNodes[i]);
            }
            while (li.childNodes.length > 0) {
                li.removeChild(li.childNodes[li.childNodes.length - 1]);
            }
            nextpage();
            var scroll = function () {
                if (!stop) {
                    var el = document.getElementById(""scroll-list"");
                    if (!el) return;
                    if (el.scrollHeight > el.offsetHeight) {
                        if (el.scrollHeight - el.offsetHeight <= el.scrollTop) {
                            setTimeout(nextpage, 0);
                        } else el.scrollTop = el.scrollTop + 1;
                    }
                }
            };
            setInterval(scroll, 100);
        }
        start();
    </script>
</body>
</html>";
            // List opens and closes its connection the same way Index does.
            var st = GetConnBeforeLogin("", 0, db);
            try
            {
                st.db = db;
                var repo = new ESNoticeRepo();
                repo.Connect(st);
                var list = repo.GetAll(1);
                if (list == null) EchoError(repo);
                // The DB value goes into popwin's app argument, and the NoticeType chooses which
                // URL popwin opens.
                var cdata = list.Select(t => new
                {
                    t.Id,
                    t.Title,
                    type = t.NoticeType,
                    t.CreTime,
                    t.DB
                });
                StringBuilder strb = new StringBuilder();
                strb.Append(@"<ul id=""scroll-list-ul"">");
                foreach (var item in cdata)
                {
                    // Id and DB sit in single-quoted JavaScript strings inside an HTML attribute,
                    // so they pass through JsAttr. The title is HTML-encoded as element text, and
                    // the date is formatted as yyyy/MM/dd.
                    strb.AppendFormat(@"<li><div class=""inline""><span class=""link"" onclick=""popwin({0},'{1}','{2}')""><span class=""time"">({3})·</span>{4}</span></div></li>", (int)item.type, JsAttr(item.Id), JsAttr(item.DB), item.CreTime.ToString("yyyy/MM/dd"), WebUtility.HtmlEncode(item.Title?.ToString()));
                }
                strb.Append("</ul>");
                // The template is stored verbatim, so the only dynamic content is the list
                // replacing the #LIST# marker.
                return Content(tp.Replace("#LIST#", strb.ToString()), "text/html;charset=utf-8");
            }
            finally
            {
                CloseConnBeforeLogin(st);
            }

        }
        /// <summary>
        /// JavaScript-encodes first, then HTML-encodes. The browser decodes the attribute before
        /// running the script, so the JavaScript string receives the JavaScript-encoded text. Null
        /// becomes an empty string.
        /// </summary>
        private static string JsAttr(object? value)
        {
            var js = JavaScriptEncoder.Default.Encode(value?.ToString() ?? "");
            return WebUtility.HtmlEncode(js);
        }
        public ApiResult GetAllNoticeTmps()
        {
            var repo = new ESTmpNoticeRepo();
            repo.Connect(st, "");
            // Only the id and name of each template go into the response.
            var list = repo.GetAllForDesigner(0).Select(t => new { t.RtId, t.RtName });
            return Api(list);
        }
        public ApiResult GetNotices(int state=0, int type=-1, string rtId="")
        {
            var repo = new ESNoticeRepo();
            repo.Connect(st);
            // The defaults (state 0, type -1, empty rtId) are passed unchanged to the repository
            // filter.
            var list = repo.GetAll(state, type, rtId);
            if (list == null) EchoError(repo);
            var cdata = list.Select(t => new
            {
                t.Id,
                t.CreTime,
                t.ValidDates,
                t.Title,
                t.Content
            });
            // The projection is wrapped under a list property rather than returned as a bare
            // array.
            return Api(new { list = cdata });
        }

        public ApiResult GetNotice(string id)
        {
            var repo = new ESNoticeRepo();
            repo.Connect(st);
            var model = repo.GetOne(id);
            if (model == null) EchoError(repo);
            return Api(new { model.Title, model.Content, model.ValidDates, model.Id });
        }
        public ApiResult SaveNotice(string id, string title, string content, int days=0)
        {
            var repo = new ESNoticeRepo();
            repo.Connect(st);
            ESNotice? model;
            // A non-empty id edits an existing notice. An empty or null id creates one.
            if (!string.IsNullOrEmpty(id))
            {
                model = repo.GetOne(id);
            }else
            {
                model = new ESNotice();
                // New notices get a fixed notice type and the app id of the current login.
                model.NoticeType = CESEnum_NoticeType.eNTNoticeElcCase;
                model.AppId = st.loginInfo.appId;
            }
            if(model==null) EchoError(repo);
            model.Title = title;
            model.Content = content;
            // days is stored as ValidDates, with 0 when the caller omits it.
            model.ValidDates = days;
            // The same empty-id test as above chooses Add or Update. Both take the model by ref,
            // and a false result goes to EchoError.
            if(string.IsNullOrEmpty(id)?!repo.Add(ref model):!repo.Update(ref model)) EchoError(repo);
            return Api();
        }

        public ApiResult Delete(string[] ids, int type)
        {
            var repo = new ESNoticeRepo();
            repo.Connect(st);
            // Ids are joined with commas, so ["a","b"] becomes "a,b" and an empty array becomes an
            // empty string.
            if (!repo.Delete(string.Join(',', ids), type)) EchoError(repo);
            return Api();

        }
        public ApiResult Expired(string[] ids)
        {
            var repo = new ESNoticeRepo();
            repo.Connect(st);
            // MarkExpire receives the same comma-joined id string as Delete.
            if (!repo.MarkExpire(string.Join(',', ids))) EchoError(repo);
            return Api();
        }
        
    }
}
