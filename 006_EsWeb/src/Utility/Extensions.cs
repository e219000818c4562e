/*
 * Extension helpers let session storage run in two modes chosen by App.UseRedis. Under Redis,
 * objects are serialized through RedisCache into the ISession byte store. Otherwise they live by
 * reference in a per-session dictionary kept in an in-memory cache under "_session_" plus the
 * session Id, with sliding expiration and an eviction hook. Under Redis, getters for mutable
 * objects such as forms and case books queue write-back actions in _saveToSes, and SaveToSes must
 * run after those objects are changed so the changes are serialized back. An "_online_" cache
 * dictionary records live sessions. The rest are thin request, response, upload, LDAP, socket and
 * MVC metadata helpers, plus a string model binder.
 */
using EsWeb.Models;
using VeltaTra;
using LdapForNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Task = System.Threading.Tasks.Task;
namespace EsWeb.Utility
{
    public static class Extensions
    {
        /// <summary>
        /// Routes through SetObj, so storage follows the Redis/in-memory switch rather than the
        /// ISession byte API.
        /// </summary>
        public static void Set( this  ISession session, string key, object obj )
        {
            session.SetObj( key, obj );
        }
        public static T Get<T>( this ISession session, string key )
        {
            return session.GetObj<T>( key );
        }
        /// <summary>
        /// The create flag only matters in in-memory mode. With false and no cache entry yet, the
        /// result is null instead of a new empty session dictionary being created.
        /// </summary>
        public static ConnInfo GetConnInfo( this ISession session, bool create = false )
        {
            return session.GetObj<ConnInfo>( "thisConn", create );
        }
        public static void SetConnInfo(this ISession session, ConnInfo connInfo)
        {
            session.SetObj( "thisConn", connInfo );
            // Under Redis the "_online_" entry is keyed by the private _sessionKey field of the
            // DistributedSession, read by reflection, instead of session.Id.
            string sesid = session.Id;
            if (App.UseRedis) {
                var sessKey = ( session as DistributedSession ).GetType().GetField( "_sessionKey", BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( session as DistributedSession );
                sesid = (string) sessKey;
            }
            // A null connInfo removes the session from "_online_". Otherwise the entry maps the
            // session key to loginInfo.sesId.
            if( connInfo == null ) {
                UpdSesList( "_session_" + sesid, "", true );
            }else{
                UpdSesList( "_session_" + sesid, connInfo.m_stateForBradeTix.loginInfo.sesId );
            }
        }
        public static Dictionary<string, MbSessionData> GetMbForms(this ISession session)
        {
            var forms = session.GetObj<Dictionary<string, MbSessionData>>( "forms" );
            if( forms == null ) {
                forms = new Dictionary<string, MbSessionData>();
                session.SetMbForms( forms );
            }
            // Under Redis the returned dictionary is rebuilt from stored bytes, so edits to it
            // reach the session only when SaveToSes runs this queued action.
            if( App.UseRedis ) {
                _addUpdateAct(session, ()=> {
                    session.SetMbForms( forms );
                });
            }
            return forms;
        }
        public static void SetMbForms(this ISession session, Dictionary<string, MbSessionData> forms)
        {
            session.SetObj( "forms", forms );
        }
        /// <summary>
        /// create defaults to true. With create false and nothing stored, null is returned. A
        /// write-back is queued only when upd is true under Redis.
        /// </summary>
        public static Dictionary<string, ESWebCore.SessionCaseBook> GetCaseBooks(this ISession session, bool create = true, bool upd = false)
        {
            var ses = session.GetObj<Dictionary<string, ESWebCore.SessionCaseBook>>( "ESRepcases" );
            if( ses == null & create ) {
                ses = new Dictionary<string, ESWebCore.SessionCaseBook>();
                session.SetCaseBooks( ses );
            }
            if( App.UseRedis & upd) {
                _addUpdateAct(session, ()=> {
                    session.SetCaseBooks( ses );
                });
            }
            return ses;
        }
        /// <summary>
        /// Recurses into generic arguments. For example, Dictionary&lt;string,List&lt;int&gt;&gt;
        /// gives "Dictionary`2[String,List`1[Int32]]", because Type.Name keeps the arity suffix.
        /// </summary>
        public static string GetShortName( this Type type )
        {
            return type.Name + ( type.IsGenericType ? "[" + String.Join( ",", type.GenericTypeArguments.Select( t => t.GetShortName() ) ) + "]" : "" );
        }
        /// <summary>
        /// Pending write-back actions, keyed by session Id and shared by all requests. Each list is
        /// locked before use because one session can have concurrent requests.
        /// </summary>
        public static ConcurrentDictionary<string, List<Action>> _saveToSes = new ConcurrentDictionary<string, List<Action>>();
        /// <summary>
        /// Weak references to case books, keyed by "Id|bookKey" and guarded by lock(_reps), so a
        /// tracked book can still be garbage collected.
        /// </summary>
        private static Dictionary<string, WeakReference> _reps = new Dictionary<string, WeakReference>();
        private static void _addUpdateAct(ISession session, Action act)
        {
            var tmp = session.Id();
            // The first action for a session creates its list. Later actions are appended under
            // the list's lock.
            _saveToSes.AddOrUpdate( session.Id(), (sesid)=> {
                return new List<Action>() { act };
            }, (sesid, acts)=> {
                lock( acts ) {
                    acts.Add( act );
                }
                return acts;
            } );
        }
        public static void SaveToSes(this ISession session)
        {
            var sesid = session.Id();
            List<Action> acts = null;
            if( _saveToSes.TryGetValue( sesid, out acts ) ) {
                List<Action> envs;
                // The actions are copied and the list is cleared under the lock, and then run
                // outside it. An action that queues another action adds to the cleared list, which
                // waits for the next SaveToSes, instead of changing the list being enumerated.
                lock( acts ) {
                    envs = acts.ToList();
                    acts.Clear();
                }
                foreach( var i in envs ) {
                    i();
                }
            }
        }
        /// <summary>
        /// Only needed under Redis. In in-memory mode the cached dictionary holds the book by
        /// reference, so edits are already visible.
        /// </summary>
        public static void SetUpdCaseBook(this ISession session, string kk, ESWebCore.SessionCaseBook bk)
        {
            if( App.UseRedis ) {
                _addUpdateAct(session, ()=> {
                    session.SetCaseBook( kk, bk );
                });
            }
        }
        public static void RemoveCaseBook(this ISession session, string kk)
        {
            var bks = session.GetCaseBooks( true );
            bks.Remove( kk );
            // The dictionary here is a deserialized copy under Redis, so the removal must be
            // written back at once. In memory it was removed from the cached dictionary itself.
            if( App.UseRedis ) {
                session.SetCaseBooks( bks );
            }
        }
        public static ESWebCore.SessionCaseBook GetCaseBook(this ISession session, string kk)
        {
            ESWebCore.SessionCaseBook bk = null;
            // Under Redis a book still alive from an earlier request is reused instead of
            // deserialized again, so changes made to it in memory carry over. _reps is keyed by
            // the session Id together with the book key.
            var rk = session.Id() + "|" + kk;
            lock( _reps ) {
                if( App.UseRedis && _reps.ContainsKey( rk ) && _reps[rk].IsAlive ) {
                    bk = _reps[rk].Target as ESWebCore.SessionCaseBook;
                }
            }
            // A reused book still gets a write-back queued, so its later edits are saved by
            // SaveToSes.
            if(bk != null ) {
                _addUpdateAct(session, ()=> {
                    session.SetCaseBook( kk, bk );
                });
                return bk;
            }
            // A missing key returns null with nothing queued or tracked.
            if(!session.GetCaseBooks( true ).TryGetValue(kk, out bk)) {
                return null;
            }
            // Only a weak reference is kept. Once the book is collected, IsAlive turns false and
            // the next call deserializes it again.
            if( App.UseRedis ) {
                lock( _reps ) {
                    _reps[rk] = new WeakReference( bk );
                }
                _addUpdateAct(session, ()=> {
                    session.SetCaseBook( kk, bk );
                });
            }
            return bk;
        }
        public static void SetCaseBooks(this ISession session, Dictionary<string, ESWebCore.SessionCaseBook> bks)
        {
            session.SetObj( "ESRepcases", bks );
        }
        /// <summary>
        /// The dictionary is fetched, creating it if absent, and updated. Under Redis the whole
        /// dictionary is re-serialized. upd also queues a second save at SaveToSes time to capture
        /// edits made after this call. The queued call passes upd false, so it does not queue
        /// again.
        /// </summary>
        public static void SetCaseBook(this ISession session, string kk, ESWebCore.SessionCaseBook bk, bool upd=false)
        {
            var bks = session.GetCaseBooks();
            bks[kk] = bk;
            if( App.UseRedis ) {
                session.SetCaseBooks( bks );
                if( upd ) {
                    _addUpdateAct(session, ()=> {
                        session.SetCaseBook( kk, bk );
                    });
                }
            }
        }
        /// <summary>
        /// Drops the "_online_" entry and then empties the ISession's own values.
        /// </summary>
        public static void Abandon(this ISession session)
        {
            UpdSesList( "_session_" + session.Id, "", true );
            session.Clear();
        }
        public static string Id( this ISession session )
        {
            return session.Id;
        }
        public static bool ContainsKey( this ISession session, string key )
        {
            return session.Keys.Contains( key );
        }
        /// <summary>
        /// Uses the framework GetInt32, which reads the ISession byte store and returns null when
        /// the key is absent, not the cache dictionary that SetObj uses in memory mode.
        /// </summary>
        public static int GetInt32(this ISession session, string key, int defaultVal)
        {
            return session.GetInt32( key ) ?? defaultVal;
        }
        /// <summary>
        /// Under Redis create is ignored. In memory, a stored value of another type makes the cast
        /// throw, and a missing key gives default(T).
        /// </summary>
        public static T GetObj<T>(this ISession session, string key, bool create = true)
        {
            if( App.UseRedis ) {
                var data = session.Get( key );
                if( data != null ) {
                    return RedisCache.ConvertToObj<T>( data );
                } else {
                    return default( T );
                }
            }else{
                var ses = session.GetSession( create );
                if(ses!=null && ses.ContainsKey(key)) {
                    return (T) ses[key];
                }else{
                    return default( T );
                }
            }
        }
        /// <summary>
        /// Does a read-modify-write of the whole "_online_" dictionary in the web cache. Any
        /// exception is swallowed, so bookkeeping failures never reach the caller.
        /// </summary>
        private static void UpdSesList( string sesId, string esSesId = "", bool remove = false)
        {
            try {
                var onlines = CacheHelper.WebCache.Get<Dictionary<string, string>>( "_online_" );
                if( onlines == null ) {
                    onlines = new Dictionary<string, string>();
                }
                // An existing key is overwritten, so repeated logins for one session key keep only
                // the latest value.
                if( !remove ) {
                    if( !onlines.ContainsKey( sesId ) ) {
                        onlines.Add( sesId, esSesId );
                    } else {
                        onlines[sesId] = esSesId;
                    }
                } else {
                    onlines.Remove( sesId );
                }
                CacheHelper.WebCache.Set( "_online_", onlines, 1440 );
            } catch {
            }
        }
        /// <summary>
        /// With create, the cache entry is made once with sliding expiration of App.SessionTimeout
        /// minutes. Without create, the result is null when no entry exists.
        /// </summary>
        private static Dictionary<string, object> GetSession(this ISession session, bool create = true)
        {
            var sesKey = "_session_" + session.Id;
            if( create ) {
                return CacheHelper.WebCache.InnerMemoryCache.GetOrCreate(sesKey, (a)=> {
                    a.SlidingExpiration = TimeSpan.FromMinutes( App.SessionTimeout );
                    var ce = new PostEvictionCallbackRegistration();
                    // When the entry expires or is evicted, App.OnSessionEnd receives the cache
                    // key and the session dictionary, and the session is removed from "_online_".
                    ce.EvictionCallback = ( key, value, reason, state )=> {
                        App.OnSessionEnd( (string) key, value );
                        UpdSesList( sesKey, "", true );
                    };
                    a.PostEvictionCallbacks.Add( ce );
                    if( a.Value == null )
                        a.Value = new Dictionary<string, object>();
                    // This resolves to the ISession instance Set for byte[], not the object
                    // extension above, and stores the cache key in the session itself.
                    session.Set( "_sesKey_", Encoding.Default.GetBytes( sesKey ) );
                    UpdSesList( sesKey );
                    return a.Value as Dictionary<string, object>;
                });
            }else{
                return CacheHelper.WebCache.Inner.Get<Dictionary<string, object>>( sesKey );
            }
        }
        /// <summary>
        /// In memory this stores a reference in the cached dictionary, creating it if needed. Later
        /// mutations of val are therefore seen without saving again.
        /// </summary>
        public static void SetObj(this ISession session, string key, object val)
        {
            if( App.UseRedis ) {
                var data = RedisCache.ConvertToBytes( val );
                session.Set( key, data );
            } else {
                session.GetSession()[key] = val;
            }
        }
        /// <summary>
        /// On a form POST, form fields win over the query string. A key in neither gives an empty
        /// string. Repeated values convert to one comma-joined string, so ?a=1&amp;a=2 yields
        /// "1,2".
        /// </summary>
        public static string Get(this HttpRequest request, string key)
        {
            if (request.Method == "POST" && request.HasFormContentType && request.Form.ContainsKey(key))
            {
                return request.Form[key];
            }
            if (request.Query.ContainsKey(key))
            {
                return request.Query[key];
            }
            return string.Empty;
        }
        public static string GetUserHostAddress(this HttpRequest request)
        {
            // Forwarded addresses are used only when the "X-Forwarded" setting is the text "true".
            // The first header value is returned as sent, which can itself be a comma-separated
            // chain.
            if(Util.GetSetting("X-Forwarded", "") =="true" && request.Headers.ContainsKey("X-Forwarded-For"))
                return request.Headers["X-Forwarded-For"].FirstOrDefault();
            return request.HttpContext.Connection.RemoteIpAddress.ToString();
        }
        public static string GetUserHostName(this HttpRequest request)
        {
            // Returns the address itself. No name lookup is done.
            return request.GetUserHostAddress();
        }
        public static string GetHost(this _Request request)
        {
            return request.req.Host.Host;
        }
        public static string GetHost(this HttpRequest request)
        {
            return request.Host.Host;
        }
        public static _Request GetRequest(this HttpContext ctx)
        {
            return new _Request( ctx.Request );
        }
        public static string GetIp(this _Request request, ref string hostname)
        {
            return Util.GetIp( request.req, ref hostname );
        }
        public static string Url(this HttpRequest request)
        {
            return $"{request.Scheme}://{request.Host.Value}{request.Path.Value}";
        }
        public static string AbsoluteUri(this HttpRequest request)
        {
            return $"{request.Scheme}://{request.Host.Value}{request.Path.Value}";
        }
        /// <summary>
        /// The Referer must be an absolute URI. Only its path is returned, without query or host.
        /// </summary>
        public static string GetReferrerAbsolutePath(this HttpRequest request)
        {
            var refer = request.Headers.Referer.FirstOrDefault();
            if(!string.IsNullOrEmpty(refer)) {
                return new Uri( refer ).AbsolutePath;
            }
            return "";
        }
        /// <summary>
        /// For example, PathBase "/app" with parts "js","a.js" gives "/app/js/a.js" where the OS
        /// separator is "/". Path.Combine inserts the OS separator between parts.
        /// </summary>
        public static string ApplicationPath(this HttpRequest request,params string [] parts)
        {
            return ( request.PathBase.HasValue? request.PathBase.Value + "/" : "/" ) + Path.Combine( parts );
        }
        public static void SaveAs( this IFormFile formFile, string path )
        {
            if(!Directory.Exists( Path.GetDirectoryName( path ) )) {
                Directory.CreateDirectory( Path.GetDirectoryName( path ) );
            }
            // OpenOrCreate followed by SetLength(0) truncates an existing file, so a shorter
            // upload leaves no leftover bytes from the old one.
            using ( var stream = new FileStream( path, FileMode.OpenOrCreate ) ) {
                stream.SetLength( 0 );
                formFile.CopyTo( stream );
                stream.Close();
            }
        }
        public static NameValueCollection ToNameValueCollection( this IFormCollection form )
        {
            var nvc = new NameValueCollection();
            foreach( var k in form.Keys ) {
                // Fields with several values are added as one comma-joined string.
                nvc.Add( k, form[k] );
            }
            return nvc;
        }
        public static string GetAttr( this LdapEntry entry, string name )
        {
            if(entry.Attributes.ContainsKey(name)) {
                // Multiple attribute values are joined with commas. An absent attribute gives an
                // empty string.
                return String.Join(",", entry.Attributes[name]);
            }
            return "";
        }
        public static string Addr( this Fleck.IWebSocketConnection socket )
        {
            return socket.ConnectionInfo.ClientIpAddress;
        }
        public static System.Collections.Generic.ICollection<string> QueryKeys( this _Request request )
        {
            return request.req.Query.Keys;
        }
        public static System.Collections.Generic.ICollection<string> QueryKeys( this HttpRequest request )
        {
            return request.Query.Keys;
        }
        public static string GetQuery( this HttpRequest request, string name )
        {
            return request.Query[name];
        }
        public static string GetPath( this HttpRequest request )
        {
            return request.Path.Value;
        }
        public static HttpContext GetHttpContext( this _Request request )
        {
            return request.req.HttpContext;
        }
        public static HttpContext GetHttpContext( this HttpRequest request )
        {
            return request.HttpContext;
        }
        public static string UserAgent( this HttpRequest request )
        {
            return request.Headers.UserAgent;
        }
        public static IFormFileCollection GetFiles( this HttpRequest request )
        {
            return request.Form.Files;
        }
        public static string GetCookie( this _Request request, string name )
        {
            return request.req.Cookies[name];
        }
        public static string GetCookie( this HttpRequest request, string name )
        {
            return request.Cookies[name];
        }
        public static string GetHeader( this HttpRequest request, string name )
        {
            return request.Headers[name].FirstOrDefault();
        }
        public static string GetReferer( this HttpRequest request )
        {
            return request.Headers.Referer.FirstOrDefault();
        }
        public static void Write( this HttpResponse Response, string text )
        {
            // Blocks the calling thread until the asynchronous write finishes.
            Response.WriteAsync( text ).GetAwaiter().GetResult();
        }
        public static void AppendCookie( this HttpResponse response, string name, string value )
        {
            response.Cookies.Append( name, value );
        }
        public static void AppendCookie( this HttpResponse response, string name, string value, string path )
        {
            response.Cookies.Append( name, value, new CookieOptions { Path = path } );
        }
        public static void AppendCookie( this HttpResponse response, string name, string value, DateTime expires )
        {
            response.Cookies.Append( name, value, new CookieOptions { Expires = expires } );
        }
        public static long Length( this IFormFile file )
        {
            return file.Length;
        }
        public static string GetBody( this _Request request )
        {
            return request.req.GetBody();
        }
        public static string GetBody( this HttpRequest request )
        {
            // Reads the entire body as UTF-8 through a stream view of BodyReader. Closing the
            // reader also closes that stream view.
            var reader = new StreamReader( request.BodyReader.AsStream(), Encoding.UTF8 );
            var body = reader.ReadToEnd();
            reader.Close();
            return body;
        }
        public static string GetActionName( this ControllerContext context )
        {
            return context.ActionDescriptor.ActionName;
        }
        public static HttpContext GetHttpContext( this AuthorizationFilterContext context )
        {
            return context.HttpContext;
        }
        /// <summary>
        /// Returns true if either attribute appears anywhere in the endpoint metadata.
        /// </summary>
        public static bool AllowAnonymous( this ActionDescriptor actionDescriptor )
        {
            foreach( var i in actionDescriptor.EndpointMetadata ) {
                if( i is AllowAnonymousAttribute ) {
                    return true;
                }
                if( i is VisitorAttribute ) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// AuthAttributes are processed in EndpointMetadata order. One with Clear replaces the
        /// roles collected so far, and others append. Empty entries are then dropped. Example:
        /// Auth("Admin"), Auth(Clear,"User"), Auth("Ops") gives ",Admin", then "User", then
        /// "User,Ops".
        /// </summary>
        public static string GetRoles(this  ActionDescriptor actionDescriptor)
        {
            var roles = "";
            foreach(var i in actionDescriptor.EndpointMetadata) {
                if( i is AuthAttribute ) {
                    var auth = (AuthAttribute) i;
                    roles = auth.Clear ? auth.Roles : roles + "," + auth.Roles;
                }
            }
            roles = string.Join( ",", roles.Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries ) );
            return roles;
        }
    }
    public class StringModelBinder : IModelBinder
    {
        /// <summary>
        /// The result starts as Failed, so every early return leaves binding failed.
        /// </summary>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            bindingContext.Result = ModelBindingResult.Failed();
            var modelName = bindingContext.ModelName;
            if( string.IsNullOrEmpty( modelName ) ) {
                return Task.CompletedTask;
            }
            var valueProviderResult = bindingContext.ValueProvider.GetValue (modelName);
            if (valueProviderResult.Length == 0) {
                return Task.CompletedTask;
            }
            string value = valueProviderResult.FirstValue;
            // Only a single null value becomes "". Empty posted strings stay "", and with several
            // values the first is used.
            if (valueProviderResult.Length == 1 && value==null) {
                value = "";
            }
            bindingContext.Result = ModelBindingResult.Success (value);
            return Task.CompletedTask;
        }
    }
    public class ModelBinderProvider : IModelBinderProvider {
        public IModelBinder GetBinder(ModelBinderProviderContext context) {
            // Returning null for other model types lets the remaining providers choose their
            // binders.
            if (context.Metadata.ModelType == typeof (string)) {
                return new StringModelBinder();
            }
            return null;
        }
    }
    /// <summary>
    /// A plain holder of public fields with no logic. Strings default to null and ints to 0 until
    /// set.
    /// </summary>
    public class DoWiData
    {
        public string rtId;
        public string rcId;
        public int op;
        public string wiId;
        public int canUntreadWi;
    }
}
