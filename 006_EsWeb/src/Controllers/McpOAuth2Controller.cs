/*
 * Runs an OAuth 2.0 authorization-code-with-PKCE server for MCP clients. Register echoes dynamic
 * client metadata without storing anything. Authorize validates the request and sends anonymous
 * users to the login page; for a logged-in user it stores a short-lived code in the static Codes
 * dictionary and redirects to the client callback. Exchange either redeems that code after
 * checking the PKCE verifier or rotates a refresh token kept in the ESSystem database, and both
 * paths end in TokenResponse, which signs a JWT from the captured AuthRequestContext. Codes and
 * sweepTicker are shared by all requests, and Authorize and Exchange call SweepExpired to prune
 * them opportunistically.
 */
using BradeTix.Public;
using EsWeb.Utility;
using EsWeb.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace EsWeb.Controllers
{
    /// <summary>
    /// MCP 的 OAuth 2.0 授权层（供 WorkBuddy 等 MCP 客户端通过浏览器登录获取访问令牌）。
    /// 这是标准 Authorization Code + PKCE 流程：客户端自动打开浏览器、换 code 登录，拿到 JWT 存下来，
    /// 之后请求带 JWT，过期后用 refresh_token 换发新的 access_token。
    /// 与（已有的）X-Token 模式（McpController）是并行关系，互不影响。
    /// 实现限制：授权码是内存型（ConcurrentDictionary + 5 分钟过期），重启后丢失（重试即可）。
    /// </summary>
    [AllowAnonymous]
    public class McpOAuth2Controller : BaseApiController
    {
        /// <summary>授权码有效期（秒）。很短的有意为之：授权码是登录换出真实 token 的凭据，越短越安全。</summary>
        private const int CodeSeconds = 300;
        /// <summary>access_token 有效期默认值（秒，7200=2 小时）。</summary>
        private const int DefaultAccessTokenSeconds = 7200;
        /// <summary>refresh_token 有效期（天，30）。</summary>
        private const int RefreshTokenDays = 30;
        /// <summary>
        /// Shared content type for every JSON body this controller writes: registration replies,
        /// OAuth errors, token responses and the discovery document.
        /// </summary>
        private const string JsonContentType = "application/json; charset=utf-8";
        /// <summary>清扫机会主义触发：每 N 次调用清一次过期条目（不起后台线程）。</summary>
        private const int SweepEvery = 200;

        // ---------- 授权码暂存 ----------
        private static readonly ConcurrentDictionary<string, AuthRequestContext> Codes =
            new ConcurrentDictionary<string, AuthRequestContext>(StringComparer.Ordinal);
        /// <summary>
        /// Shared by all requests and incremented with Interlocked in SweepExpired, so every 200th
        /// increment triggers a sweep even when calls run concurrently.
        /// </summary>
        private static int sweepTicker = 0;

        /// <summary>一次待发授权码的上下文（发码时是已登录会话，授权码只是拿去换 JWT 的凭据）。</summary>
        private sealed class AuthRequestContext
        {
            /// <summary>
            /// Holds everything needed to sign a token later, because the code exchange and every
            /// refresh run in requests that may not carry the login session. The same object is
            /// serialized whole into the refresh-token row, so changing these fields changes how
            /// existing rows deserialize in ExchangeRefreshToken.
            /// </summary>
            public string ClientId = "";
            public string ClientName = "";
            public string RedirectUri = "";
            public string Resource = "";
            public string Scope = "";
            /// <summary>
            /// Base64url SHA-256 value sent by the client to Authorize. ExchangeCode compares it
            /// ordinally with Sha256Base64Url of the submitted code_verifier.
            /// </summary>
            public string CodeChallenge = "";       // PKCE S256 challenge
            public int AppId;
            public string UserLogin = "";
            public int UserId;
            public string UserName = "";
            public string Db = "";
            /// <summary>
            /// Captured once at Authorize. A refresh copies these roles from the stored row into
            /// each new token's es_roles and does not read them again from the session.
            /// </summary>
            public string[] Roles = new string[0];
            /// <summary>
            /// Set at Authorize from the current session. ExchangeRefreshToken replaces it with the
            /// id of the session in use during the refresh.
            /// </summary>
            public string DotnetSesId = "";         // 签发 JWT 时写入的 ASP.NET Core 会话 Id
            /// <summary>
            /// Has two meanings: while the object sits in Codes it is now plus CodeSeconds (300 s),
            /// and IssueRefreshToken overwrites it with now plus 30 days before the object is
            /// stored.
            /// </summary>
            public DateTime ExpiresAt;              // UTC
        }

        private static void SweepExpired()
        {
            // 每 N 次调用清一次过期授权码，顺手把库里过期的 refresh_token 一并删掉（机会主义，不起后台线程）。
            if (Interlocked.Increment(ref sweepTicker) % SweepEvery != 0) return;
            // Enumerating a ConcurrentDictionary while removing entries from it does not throw, so
            // expired codes can be dropped inside the same loop.
            var now = DateTime.UtcNow;
            foreach (var k in Codes) if (k.Value.ExpiresAt <= now) Codes.TryRemove(k.Key, out _);

            // The repository connects with the StateManager.StaticConn settings, with db pointed
            // at ESSystem. ExchangeRefreshToken and IssueRefreshToken use the same setup.
            var store = new ESOAuthTokenRepo();
            var co = EsWeb.Models.StateManager.StaticConn;
            co.db = "ESSystem";
            store.Connect(co, "", "");
            store.SweepExpiredTokens();
        }

        // ---------- 动态客户端注册（RFC 7591，public client，无 client_secret）----------
        /// <summary>
        /// 动态客户端注册（RFC 7591）。
        /// 没有预配好 client_id 的 MCP 客户端会从 /.well-known/oauth-authorization-server 的
        /// registration_endpoint 找到这里，自动 POST 换一个 client_id，然后走授权、/token。
        /// 本实现特意**无状态**：
        ///   - 返回的 client_id 是随机值，不落库。
        ///   - 校验 redirect_uris：与 /authorize 的规则一致（workbuddy 回调、http/https，
        ///     且完整 URI 在 McpRedirectUris 配置里；未配置时只允许 loopback）。
        ///   - 不校验 client_id 的注册记录（PKCE 已经足够防止授权码被盗用，公共客户端也摸不到 secret）。
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> Register()
        {
            // Only an empty body is rejected here. The Content-Type header is not checked, so any
            // body text goes on to the JSON parser.
            var body = await ReadJsonRequestBody();
            if (string.IsNullOrEmpty(body))
            {
                return OAuthError("invalid_client_metadata",
                    "请求体为空；RFC 7591 要求 application/json。");
            }

            Newtonsoft.Json.Linq.JObject reqObj;
            // JObject.Parse also throws a JsonException for a JSON array or scalar, so those
            // inputs get the same invalid_client_metadata error as malformed text.
            try { reqObj = Newtonsoft.Json.Linq.JObject.Parse(body); }
            catch (Newtonsoft.Json.JsonException)
            {
                return OAuthError("invalid_client_metadata", "请求体不是合法的 JSON 对象。");
            }

            // The as-cast yields null for a missing field or a non-array value, so both fail here,
            // and so does an empty array.
            var urisTok = reqObj["redirect_uris"] as Newtonsoft.Json.Linq.JArray;
            if (urisTok == null || urisTok.Count == 0)
            {
                return OAuthError("invalid_redirect_uri", "缺少 redirect_uris。");
            }

            var redirectUris = new List<string>();
            // Each URI goes through the same IsAllowedRedirectUri check that Authorize uses. A
            // single bad entry rejects the whole registration, and the error names that entry.
            for (int i = 0; i < urisTok.Count; i++)
            {
                var u = Convert.ToString(urisTok[i]);
                if (!IsAllowedRedirectUri(u))
                {
                    return OAuthError("invalid_redirect_uri",
                        "redirect_uri 不在允许范围内（配置项 McpRedirectUris；留空时只允许 loopback）：" + u);
                }
                redirectUris.Add(u);
            }

            // 我们只做 public client + PKCE：不发 client_secret，也不认 confidential client。
            var methodTok = reqObj["token_endpoint_auth_method"];
            // A missing or empty token_endpoint_auth_method defaults to none. Any other value is
            // refused, because no client secret is ever issued.
            var tokenEndpointAuthMethod = methodTok == null ? "none" : Convert.ToString(methodTok);
            if (string.IsNullOrEmpty(tokenEndpointAuthMethod)) tokenEndpointAuthMethod = "none";
            if (!string.Equals(tokenEndpointAuthMethod, "none", StringComparison.Ordinal))
            {
                return OAuthError("invalid_client_metadata",
                    "只支持 token_endpoint_auth_method=none（public client + PKCE）。");
            }

            var nameTok = reqObj["client_name"];
            var scopeTok = reqObj["scope"];
            // The client record exists only for this response. Nothing is stored, and ExchangeCode
            // only compares client_id with the value sent to Authorize. Scope is echoed as given;
            // Authorize narrows it per user through ResolveScope.
            var client = new RegisteredClient
            {
                ClientId = NewTicketId(),
                ClientName = nameTok == null ? "" : Truncate(Convert.ToString(nameTok), 128),
                RedirectUris = redirectUris.ToArray(),
                GrantTypes = ReadStringArray(reqObj["grant_types"],
                    new[] { "authorization_code", "refresh_token" }),
                ResponseTypes = ReadStringArray(reqObj["response_types"], new[] { "code" }),
                Scope = scopeTok == null ? "" : Convert.ToString(scopeTok),
                IssuedAt = McpTime.ToUnixTime(DateTime.Now),
            };

            // RFC 7591 §3.2.1 响应：返回 client_id、client_id_issued_at 及回显的元数据。
            var resp = new Dictionary<string, object>
            {
                { "client_id", client.ClientId },
                { "client_id_issued_at", client.IssuedAt },
                { "redirect_uris", client.RedirectUris },
            };
            // Optional fields are left out of the response when they are empty; the auth method,
            // grant types and response types are always present.
            if (client.ClientName.Length > 0) resp["client_name"] = client.ClientName;
            resp["token_endpoint_auth_method"] = "none";
            resp["grant_types"] = client.GrantTypes;
            resp["response_types"] = client.ResponseTypes;
            if (client.Scope.Length > 0) resp["scope"] = client.Scope;

            // RFC 7591 answers a successful registration with 201 Created. The status is set
            // before the content result is built.
            this.Response.StatusCode = 201;
            return this.Content(Newtonsoft.Json.JsonConvert.SerializeObject(resp),
                JsonContentType);
        }

        /// <summary>
        /// 读取原始 JSON 请求体（RFC 7591 要求 application/json）。
        /// 不依赖控制器参数模型绑定，直接用 StreamReader 读取请求体。
        /// </summary>
        private async Task<string> ReadJsonRequestBody()
        {
            // Reads the raw body as UTF-8 to the end. Disposing the reader also disposes the
            // stream it wraps, so the body is consumed by this call.
            using (var reader = new StreamReader(this.Request.req.Body, Encoding.UTF8))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// 读取一个 JSON 字符串数组字段；为空/缺失时返回兜底值。
        /// RFC 7591 允许客户端只传一部分字段，服务器酌情补默认。
        /// </summary>
        private static string[] ReadStringArray(Newtonsoft.Json.Linq.JToken token, string[] fallback)
        {
            var arr = token as Newtonsoft.Json.Linq.JArray;
            // A non-array token and an empty array both return the fallback; for example, omitting
            // grant_types yields authorization_code and refresh_token. Entries that are present
            // are echoed as given and are not checked against what the server supports.
            if (arr == null || arr.Count == 0) return fallback;
            var list = new List<string>();
            for (int i = 0; i < arr.Count; i++) list.Add(Convert.ToString(arr[i]));
            return list.ToArray();
        }

        /// <summary>把字符串截到最大长度，防止客户端注入超长字段撑爆内存（clientName 最长 128）。</summary>
        private static string Truncate(string value, int max)
        {
            // Null and empty input become "". A 200-character name keeps only its first 128
            // characters.
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length <= max ? value : value.Substring(0, max);
        }

        // ---------- GET /EsS/McpOAuth2/Authorize?response_type=code&client_id&redirect_uri&scope&state&code_challenge&code_challenge_method ----------
        public ActionResult Authorize()
        {
            // This sweep may also delete expired refresh tokens from the database, once in every
            // 200 calls counted across Authorize and Exchange.
            SweepExpired();
            // client_id / client_name 硬封顶 64 字符：防客户端恶意塞超长值。
            // 授权码的生命周期不到 5 分钟（CodeSeconds=300，再加机会主义清扫），内存里不会累积。
            string clientId = Get("client_id");
            string clientName = Get("client_name");
            // Truncation happens before the code is stored, so ExchangeCode compares against the
            // shortened value. A client that sends a 100-character client_id to the token endpoint
            // sends the full value there, so it does not match the stored 64-character prefix.
            if (clientId.Length > 64) clientId = clientId.Substring(0, 64);
            if (clientName.Length > 64) clientName = clientName.Substring(0, 64);
            // Get trims every value, so leading or trailing spaces in redirect_uri or state are
            // not kept.
            string redirectUri = Get("redirect_uri");
            string responseType = Get("response_type");
            string scopeReq = Get("scope");
            string state = Get("state");
            string codeChallenge = Get("code_challenge");
            string codeChallengeMethod = Get("code_challenge_method");

            // redirect_uri 不合法时不能重定向（避免成为开放跳转），直接报错
            if (!IsAllowedRedirectUri(redirectUri))
                return OAuthError("invalid_request", "redirect_uri 缺失或不在允许范围内（配置项 McpRedirectUris）。");

            // resource 是 RFC 8707 资源指示参数：唯一可信的目标就是 McpResource 配置项，用它做白名单匹配。
            // 取向：有 resource 就必须匹配，匹配上就签入 aud；没有 resource 就原样放行
            // （兼容早期没有资源指示概念的客户端）。
            string resource = Get("resource");
            if (resource.Length > 0)
            {
                // On a match, the configured spelling replaces the client's spelling, so a
                // resource that differs only in letter case is stored and signed into aud as
                // configured.
                string matched = MatchResource(resource);
                if (matched.Length == 0)
                {
                    return RedirectError(redirectUri, "invalid_target", "resource 不在允许范围内（配置项 McpResource）：" + resource, state);
                }
                resource = matched;
            }

            // These checks run only after redirect_uri has passed validation, so their errors go
            // to the client callback. Their order decides which error a request with several
            // problems receives.
            if (!string.Equals(responseType, "code", StringComparison.Ordinal))
                return RedirectError(redirectUri, "unsupported_response_type", "只支持 response_type=code。", state);

            // OAuth 2.1 强制 PKCE，没有 challenge 直接拒绝（不能回退成可被授权码截获的模式）
            if (string.IsNullOrEmpty(codeChallenge))
                return RedirectError(redirectUri, "invalid_request", "缺少 code_challenge —— OAuth 2.1 强制 PKCE。", state);
            // Only S256 is accepted. An empty method or "plain" is rejected even when a challenge
            // is present.
            if (!string.Equals(codeChallengeMethod, "S256", StringComparison.Ordinal))
                return RedirectError(redirectUri, "invalid_request", "只支持 code_challenge_method=S256。", state);

            // 未登录：把整条授权请求（含 PKCE challenge、client_id/client_name、redirect_uri、state）
            // 透明地带回登录页 —— 登录成功后再回到本授权地址继续。
            if (!IsLogin)
            {
                // The login check comes after all request validation, so a malformed request never
                // reaches the login page. BuildLoginUrl carries the current path and query, which
                // replays this same Authorize call after login.
                return this.Redirect(BuildLoginUrl());
            }

            // An empty result means none of the requested scopes belong to this account, or the
            // account has none. Either way the client receives invalid_scope.
            string scope = ResolveScope(scopeReq);
            if (scope.Length == 0)
                return RedirectError(redirectUri, "invalid_scope", "请求的 scope 不在本账号的授权范围内。", state);

            // 发码：查询串带授权码（一次性、极短寿命，只用来换 JWT）
            var ctx = new AuthRequestContext
            {
                ClientId = clientId,
                ClientName = clientName,
                RedirectUri = redirectUri,
                Resource = resource,
                Scope = scope,
                CodeChallenge = codeChallenge,
                AppId = st.loginInfo.appId,
                UserLogin = st.loginInfo.userLogin,
                UserId = st.loginInfo.userId,
                UserName = st.loginInfo.userName,
                Db = st.db,
                Roles = GetRoles(st.loginInfo).ToArray(),
                DotnetSesId = EsWeb.Utility.Extensions.Id(this.Session),
                ExpiresAt = DateTime.UtcNow.AddSeconds(CodeSeconds)
            };
            // The code is 32 random bytes in base64url (43 characters) and serves as the
            // dictionary key.
            var authCode = NewTicketId();
            // The code is kept only in this process's memory. The Exchange call must reach the
            // same process within CodeSeconds.
            Codes[authCode] = ctx;

            var sb = new StringBuilder(redirectUri);
            // The query separator depends on the callback: one that already ends in ?x=1 gets
            // &code=..., and one without a query gets ?code=....
            sb.Append(redirectUri.IndexOf('?') >= 0 ? "&" : "?");
            sb.Append("code=").Append(HttpUtility.UrlEncode(authCode));
            // state is echoed only when the client sent a non-empty value.
            if (!string.IsNullOrEmpty(state)) sb.Append("&state=").Append(HttpUtility.UrlEncode(state));

            // BaseLogOut runs after ctx has copied the login details and session id, so the later
            // token steps read only ctx.
            BaseLogOut();
            // workbuddy:// 自定义协议回调：302 的 Location 非 http(s) 时浏览器可能不跳转，
            // 这里改返回中转页，由页面脚本做一次顶层跳转，唤起系统应用。
            if (redirectUri.StartsWith("workbuddy://", StringComparison.OrdinalIgnoreCase))
                return OAuthSuccessPage(sb.ToString());

            // Ordinary http(s) callbacks, including loopback ones, get a plain redirect that
            // carries the code.
            return this.Redirect(sb.ToString());
        }

        // ---------- POST /EsS/McpOAuth2/Exchange ----------
        // 用 code + code_verifier 换 JWT（public client，无 client_secret；PKCE 代替 secret 防止截获授权码);
        // 同时支持 grant_type=refresh_token（刷新续期）。
        [HttpPost]
        public ActionResult Exchange()
        {
            // Sweeping runs before dispatch, so a code that expired before this call may already
            // be gone and report as invalid rather than expired.
            SweepExpired();
            string grantType = Get("grant_type");

            // grant_type is matched ordinally and is case-sensitive. Any other value, including an
            // empty one, gets unsupported_grant_type.
            if (string.Equals(grantType, "authorization_code", StringComparison.Ordinal)) return ExchangeCode();
            if (string.Equals(grantType, "refresh_token", StringComparison.Ordinal)) return ExchangeRefreshToken();
            return OAuthError("unsupported_grant_type", "不支持的 grant_type：" + grantType);
        }

        /// <summary>
        /// The code is removed before any other check runs. A code is therefore spent even if a
        /// later check fails, and a retry with the same code gets "invalid or already used".
        /// </summary>
        private ActionResult ExchangeCode()
        {
            string code = Get("code");
            string verifier = Get("code_verifier");
            string clientId = Get("client_id");
            string redirectUri = Get("redirect_uri");

            AuthRequestContext g;
            // Codes.TryRemove 本身就是原子的"取出并删除"：
            // 只有一个并发请求能从 ConcurrentDictionary 里成功把这个 code 移除，其余请求拿到的都是 false。
            if (string.IsNullOrEmpty(code) || !Codes.TryRemove(code, out g))
                return OAuthError("invalid_grant", "授权码无效或已被使用。");
            // Catches codes that are past CodeSeconds but have not been swept yet.
            if (g.ExpiresAt <= DateTime.UtcNow)
                return OAuthError("invalid_grant", "授权码已过期，请重新登录。");
            // client_id and redirect_uri are compared only when the request sends them, so
            // omitting either skips its check. A code_verifier is always required.
            if (!string.IsNullOrEmpty(clientId) && !string.Equals(clientId, g.ClientId, StringComparison.Ordinal))
                return OAuthError("invalid_grant", "client_id 与授权时不一致。");
            if (!string.IsNullOrEmpty(redirectUri) && !string.Equals(redirectUri, g.RedirectUri, StringComparison.Ordinal))
                return OAuthError("invalid_grant", "redirect_uri 与授权时不一致。");
            if (string.IsNullOrEmpty(verifier))
                return OAuthError("invalid_grant", "缺少 code_verifier。");
            // The S256 check hashes the verifier's ASCII bytes, encodes the hash as base64url
            // without padding, and compares it ordinally with the stored challenge.
            if (!string.Equals(Sha256Base64Url(verifier), g.CodeChallenge, StringComparison.Ordinal))
                return OAuthError("invalid_grant", "code_verifier 与 code_challenge 不匹配。");

            // IssueRefreshToken runs first as an argument. It stores the context, with its new
            // 30-day expiry, before TokenResponse signs the JWT.
            return TokenResponse(g, IssueRefreshToken(g));
        }

        /// <summary>
        /// Looks up the stored context by token, rejects expired rows, and makes sure a session
        /// exists for the stored user. It then deletes the old row and issues a new access token
        /// and a new refresh token.
        /// </summary>
        private ActionResult ExchangeRefreshToken()
        {
            string refreshToken = Get("refresh_token");
            if (string.IsNullOrEmpty(refreshToken)) return OAuthError("invalid_grant", "RefreshToken 无效，请重新登录。");

            var store = new ESOAuthTokenRepo();
            var co = EsWeb.Models.StateManager.StaticConn;
            co.db = "ESSystem";
            store.Connect(co, "", "");
            // A null row covers unknown tokens and tokens already consumed by an earlier refresh.
            ESOAuthToken row = store.GetOne(refreshToken);
            if (row == null) return OAuthError("invalid_grant", "RefreshToken 无效，请重新登录。");

            // The stored JSON is the whole context as it was when the token was issued. Its
            // ExpiresAt is the refresh expiry written by IssueRefreshToken.
            AuthRequestContext g = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthRequestContext>(row.AuthRequestContext);
            // An expired row is deleted when it is presented, as well as by SweepExpired.
            if (g.ExpiresAt <= DateTime.UtcNow)
            {
                store.Delete(refreshToken);
                return OAuthError("invalid_grant", "RefreshToken 已过期，请重新登录。");
            }

            // 换发新 access_token 时如果当前会话不是该用户的登录态，重新登录建立会话。
            string sesId;
            // The current session is reused when it belongs to the same user id. Otherwise
            // _ESWebLogin is called with the stored login and database to open one.
            if (IsLogin && st.loginInfo.userId == g.UserId)
            {
                sesId = EsWeb.Utility.Extensions.Id(this.Session);
            }
            else
            {
                BradeTix.Public.CesDebug.UnitTest_DEBUG("a5.-ExchangeRefreshToken----------------", "ces_cax_log.txt", true, "");

                // 重新登录后会话变了，新的 session_id 随新 token 一起下发。
                ApiResult t = _ESWebLogin(g.UserLogin, "", g.Db, 2, "", false, false, 3, true);
                // A failed login returns its own message as the invalid_grant description.
                if (t.ret != 0) return OAuthError("invalid_grant", t.msg);

                // The session id is read after login because the login may have replaced the
                // session.
                sesId = EsWeb.Utility.Extensions.Id(this.Session);
            }

            // 旋转 refresh_token：删旧发新（轮换降低被盗用的窗口）
            store.Delete(refreshToken);
            // Only the session id changes. Scope, roles, resource, client and user name carry over
            // unchanged into the new token.
            g.DotnetSesId = sesId;

            // Logs out only after the session id has been copied into g.
            BaseLogOut();
            // Each refresh writes a new row with a fresh 30-day expiry. A client that keeps
            // refreshing therefore keeps extending its access.
            return TokenResponse(g, IssueRefreshToken(g));
        }

        // ---------- 签发 JWT 并拼响应体 ----------
        private ActionResult TokenResponse(AuthRequestContext g, string refreshToken)
        {
            // The lifetime is clamped to between 60 and 86400 seconds. The same number sets the
            // JWT exp and the expires_in field, so the two agree.
            int expiresIn = GetAccessTokenSeconds();
            long now = McpTime.ToUnixTime(DateTime.Now);
            // Every claim comes from g, so both grant types produce tokens of the same shape. jti
            // is a new GUID for each token.
            string jwt = JwtHelper.CreateToken(new McpJwtUser
            {
                iss = GetIssuer(),
                aud = TokenAudience(g),
                sub = g.UserLogin,
                es_uid = g.UserId,
                es_db = g.Db,
                scope = g.Scope,
                iat = now,
                exp = now + expiresIn,
                jti = Guid.NewGuid().ToString("N"),
                dotnetSesId = g.DotnetSesId,
                es_name = g.UserName,        // 随 token 持久化，换发续期时不依赖当前会话的登录信息
                es_roles = g.Roles,
                client_id = g.ClientId,
                client_name = g.ClientName
            });

            // Both grants return the refresh token together with the access token, so the client
            // must replace its stored refresh token every time.
            var obj = new Dictionary<string, object>
            {
                { "access_token", jwt },
                { "token_type", "Bearer" },
                { "expires_in", expiresIn },
                { "refresh_token", refreshToken },
                { "scope", g.Scope }
            };
            return this.Content(Newtonsoft.Json.JsonConvert.SerializeObject(obj), JsonContentType);
        }

        // ---------- GET /EsS/McpOAuth2/Metadata：RFC 8414 授权服务器发现 ----------
        public ActionResult Metadata()
        {
            // Every advertised endpoint is the issuer followed by a fixed suffix, so changing
            // McpIssuer moves all of them together.
            string issuer = GetIssuer();
            var obj = new Dictionary<string, object>
            {
                { "issuer", issuer },
                { "authorization_endpoint", issuer + "/authorize" },
                { "token_endpoint", issuer + "/token" },
                { "registration_endpoint", issuer + "/register" },
                { "response_types_supported", new[] { "code" } },
                { "grant_types_supported", new[] { "authorization_code", "refresh_token" } },
                { "code_challenge_methods_supported", new[] { "S256" } },
                { "token_endpoint_auth_methods_supported", new[] { "none" } }, // public client，PKCE 代替 secret
                { "scopes_supported", new[]
                    {
                        "es:form:read", "es:template:read", "es:query:read",
                        "es:form:write", "es:template:write",
                        "es:formula:read", "es:formula:write",
                    } },
                { "jwks_uri", issuer + "/.well-known/jwks.json" },
                { "subject_types_supported", new[] { "public" } },
                { "id_token_signing_alg_values_supported", new[] { "HS256" } },
            };
            return this.Content(Newtonsoft.Json.JsonConvert.SerializeObject(obj), JsonContentType);
        }

        // ---------- helpers ----------
        /// <summary>
        /// 把客户端请求的 scope 与该账号实际拥有的权限求交集。
        /// 保留原串顺序（只挑属于本账号的）；未请求时给出账号拥有的全部 scope。
        /// </summary>
        private string ResolveScope(string asked)
        {
            var mine = GetScopes(st.loginInfo);
            // With no requested scope, the account's full scope list is granted, joined by spaces.
            if (string.IsNullOrEmpty(asked)) return string.Join(" ", mine.ToArray());
            var granted = new List<string>();
            // Splits on spaces and commas. If the request is "es:form:read,es:form:write es:x" and
            // the account holds only es:form:read, the result is "es:form:read". Repeated entries
            // in the request are kept.
            string[] arr = asked.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arr.Length; i++) if (mine.Contains(arr[i])) granted.Add(arr[i]);
            return string.Join(" ", granted.ToArray());
        }

        /// <summary>
        /// redirect_uri 白名单校验：
        ///   1. redirect_uri 必须本身可解析为绝对 URI；
        ///   2. 特例：workbuddy://workbuddy/mcp/…/oauth/callback 自定义协议回调直接放行；
        ///   3. 其余必须是 http 或 https 协议（防止 file:// 等本地协议被注入）；
        ///   4. 配置项 McpRedirectUris 没配置 → 只放 loopback；
        ///      配置了 → 只有列表里含的完整 redirect_uri 才放行。
        /// </summary>
        private static bool IsAllowedRedirectUri(string uri)
        {
            // A null or empty URI is refused, which also stops Authorize from redirecting
            // anywhere.
            if (string.IsNullOrEmpty(uri)) return false;
            Uri u;
            // Only absolute URIs pass, so relative paths are refused.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u))
            {
                BradeTix.Public.CesDebug.UnitTest_DEBUG("b1，----", "ces_cax_log.txt", true, "");
                return false;
            }
            // workbuddy 协议走特例
            var isWorkBuddyCallback = uri.StartsWith("workbuddy://workbuddy/mcp/", StringComparison.OrdinalIgnoreCase)
                                  && uri.EndsWith("/oauth/callback", StringComparison.OrdinalIgnoreCase);
            // The custom-scheme callback is accepted on its prefix and suffix alone. It returns
            // before McpRedirectUris is read, so it is allowed whether or not that setting is
            // configured.
            if (!isWorkBuddyCallback)
            {
                // Apart from that callback, only the http and https schemes pass.
                if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                {
                    BradeTix.Public.CesDebug.UnitTest_DEBUG("IsAllowedRedirectUri false，----,uri=" + uri + "u.Scheme=" + u.Scheme, "ces_cax_log.txt", true, "");

                    return false;
                }
            }
            else
            {
                return true;
            }

            // 先读配置，配置了就优先用配置（管理员显式可控），没配置才退化到 loopback 兜底。
            var configured = Util.GetSetting("McpRedirectUris", "");
            if (!string.IsNullOrEmpty(configured))
            {
                // Entries are split on commas or semicolons, trimmed, and compared
                // case-insensitively with the whole URI. Once the setting is non-empty, loopback
                // URIs that are not listed are refused.
                foreach (var item in configured.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(item.Trim(), uri, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            // Applies only when McpRedirectUris is empty. IsLoopback accepts localhost and
            // loopback IP hosts on any port and path.
            return u.IsLoopback;
        }

        /// <summary>
        /// 构造登录页 URL —— 把整条授权请求原样带进 redirect 参数，登录成功后由登录页导回本授权地址，
        /// 继续未完成的授权并把授权码发到客户端回调地址。
        /// </summary>
        private string BuildLoginUrl()
        {
            // A missing or blank McpLoginUrl falls back to the built-in login route.
            string login = (Util.GetSetting("McpLoginUrl", "") ?? "").Trim();
            if (string.IsNullOrEmpty(login)) login = "/index.html#/login2";
            string appPath = (this.Request.ApplicationPath() ?? "").TrimEnd('/');
            // Only a site-relative login path that does not already begin with the app path gets
            // the prefix: with app path /EsS, /index.html#/login2 becomes /EsS/index.html#/login2.
            // Absolute http(s) URLs are left as they are.
            if (!login.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !login.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && appPath.Length > 0 && login.StartsWith("/") && !login.StartsWith(appPath + "/", StringComparison.Ordinal))
            {
                login = appPath + login;
            }
            // 整条授权请求原样带进 redirect 参数，登录成功后由登录页导回，继续未完成的授权。
            string back = this.Request.Url.AbsolutePath + this.Request.Url.Query;
            // The default login URL has no '?', so the parameters are added with '?' after its '#'
            // and land inside the fragment.
            var url = login + (login.IndexOf('?') >= 0 ? "&" : "?") + "redirect=" + HttpUtility.UrlEncode(back);
            // 登录页按这两个参数展示客户端名，让用户知道这次登录是为了哪个客户端。
            string cid = Get("client_id");
            string cname = Get("client_name");
            // Both values come from the raw request here, not the 64-character versions that
            // Authorize stores.
            if (cid.Length > 0) url += "&client_id=" + HttpUtility.UrlEncode(cid);
            if (cname.Length > 0) url += "&client_name=" + HttpUtility.UrlEncode(cname);
            return url;
        }

        /// <summary>
        /// OAuth 2.1：issuer 标识。
        /// 管理员可用 McpIssuer 覆盖整个值（反向代理子路径等情况）；
        /// 未配置时取当前请求的主机加应用路径。
        /// </summary>
        private string GetIssuer()
        {
            string configured = (Util.GetSetting("McpIssuer", "") ?? "").Trim();
            // A configured issuer is used as it is, apart from trimming trailing slashes.
            if (!string.IsNullOrEmpty(configured)) return configured.TrimEnd('/');
            // Otherwise the issuer is the scheme, host and port plus the application path, with no
            // trailing slash.
            return (this.Request.Url.GetLeftPart(UriPartial.Authority) + (this.Request.ApplicationPath() ?? "").TrimEnd('/')).TrimEnd('/');
        }

        /// <summary>
        /// 默认 aud：取配置项 McpResource（逗号或分号分隔可多个）中的第一个值。
        /// 不配置时返回 ""。
        /// </summary>
        private static string GetAudience()
        {
            string configured = (Util.GetSetting("McpResource", "") ?? "").Trim();
            int sep = configured.IndexOfAny(new[] { ',', ';' });
            // For a setting of "a, b;c" the result is "a". An empty setting gives "".
            return sep < 0 ? configured : configured.Substring(0, sep).Trim();
        }

        /// <summary>
        /// 本次 token 的 aud：优先用客户端在 /authorize 上报过、且经白名单匹配通过的 resource；
        /// resource 为空 → 用配置项 McpResource 的默认值。
        /// </summary>
        private static string TokenAudience(AuthRequestContext g)
        {
            // A resource validated at Authorize wins. Otherwise the first configured McpResource
            // value is used, which may be "".
            return string.IsNullOrEmpty(g.Resource) ? GetAudience() : g.Resource;
        }

        /// <summary>
        /// 把客户端在 /authorize 上报的 resource 与 McpResource 白名单做一次匹配，
        /// 命中返回白名单里的标准大小写版本，miss 返回空串（调用侧据此走 invalid_target）。
        /// 白名单多个资源地址时用逗号/分号分隔。
        /// </summary>
        private static string MatchResource(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return "";
            string configured = (Util.GetSetting("McpResource", "") ?? "").Trim();
            // With no McpResource configured, every non-empty resource fails to match, and
            // Authorize answers invalid_target.
            if (string.IsNullOrEmpty(configured)) return "";
            var parts = configured.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // The comparison ignores case, but the configured spelling is what gets returned.
                if (string.Equals(parts[i].Trim(), resource, StringComparison.OrdinalIgnoreCase))
                    return parts[i].Trim();
            }
            return "";
        }

        /// <summary>
        /// access_token 有效期（秒）。可由管理员配 McpTokenExpiresIn 覆盖，
        /// 值在 60~86400 钳制到合理范围，避免客户端收到一个离谱的 expires_in。
        /// </summary>
        private static int GetAccessTokenSeconds()
        {
            int sec = Util.GetSetting("McpTokenExpiresIn", DefaultAccessTokenSeconds);
            // A configured 30 becomes 60, and 100000 becomes 86400.
            if (sec < 60) sec = 60;
            if (sec > 86400) sec = 86400;
            return sec;
        }

        /// <summary>签发一枚 refresh_token，并把授权上下文存入库中。</summary>
        private string IssueRefreshToken(AuthRequestContext g)
        {
            // Mutates the caller's context. The row's AuthTokenExpireTime and the ExpiresAt inside
            // the serialized JSON are both set from this same value.
            g.ExpiresAt = DateTime.UtcNow.AddDays(RefreshTokenDays);
            var rt = NewTicketId();
            var store = new ESOAuthTokenRepo();
            var co = EsWeb.Models.StateManager.StaticConn;
            co.db = "ESSystem";
            store.Connect(co, "", "");
            var row = new ESOAuthToken
            {
                AppId = g.AppId,
                Computer = "",
                Ip = "",
                ClientId = g.ClientId,
                UserLogin = g.UserLogin,
                UserId = g.UserId,
                UserName = g.UserName,
                AuthToken = rt,
                AuthTokenIssueTime = DateTime.Now,
                AuthTokenExpireTime = g.ExpiresAt,
                AuthRequestContext = Newtonsoft.Json.JsonConvert.SerializeObject(g)
            };
            // Each call saves a new row keyed by a new 43-character token.
            store.Save(row);
            return rt;
        }

        /// <summary>读一个请求参数（GET 查询串或 POST 表单）；缺失返回空串。</summary>
        private string Get(string name)
        {
            var v = Request[name];
            // Values are trimmed, so a parameter made only of spaces reads as empty.
            return v == null ? "" : v.Trim();
        }

        /// <summary>返回 OAuth 错误体（400，附随机 hint 便于对照排查）。</summary>
        private ActionResult OAuthError(string error, string description)
        {
            // The hint is the first 16 hex characters of a new GUID. It goes into both the header
            // and the body, so a client report can be matched to this response.
            string hint = Guid.NewGuid().ToString("N").Substring(0, 16);
            this.Response.Headers["X-EsWeb-Hint"] = hint;
            var obj = new Dictionary<string, string>
            {
                { "error", error },
                { "error_description", description },
                { "hint", hint }
            };
            // Every OAuth error from this controller uses 400, including unsupported_grant_type
            // and invalid_client_metadata.
            this.Response.StatusCode = StatusCodes.Status400BadRequest;
            return this.Content(Newtonsoft.Json.JsonConvert.SerializeObject(obj), JsonContentType);
        }

        /// <summary>
        /// Called only after redirect_uri has passed IsAllowedRedirectUri, and it joins the query
        /// the same way as the success redirect.
        /// </summary>
        private ActionResult RedirectError(string redirectUri, string error, string description, string state)
        {
            var sb = new StringBuilder(redirectUri);
            sb.Append(redirectUri.IndexOf('?') >= 0 ? "&" : "?");
            sb.Append("error=").Append(HttpUtility.UrlEncode(error));
            sb.Append("&error_description=").Append(HttpUtility.UrlEncode(description));
            if (!string.IsNullOrEmpty(state)) sb.Append("&state=").Append(HttpUtility.UrlEncode(state));
            return this.Redirect(sb.ToString());
        }

        /// <summary>
        /// workbuddy:// 自定义协议回调的中转页：返回一个提示页，由页面脚本发起一次顶层跳转交给操作系统处理。
        /// 纯字符串拼接、不依赖任何模板引擎；回调 URL 用 JSON 字符串形式内嵌到脚本里，免去手转义风险。
        /// </summary>
        private ActionResult OAuthSuccessPage(string callbackUrl)
        {
            HttpResponse hr = this.Response;
            // no-store and no-cache keep the browser from caching the page, whose script contains
            // the authorization code.
            hr.Headers["Cache-Control"] = "no-store";
            hr.Headers["Pragma"] = "no-cache";

            // 把回调 URL 安全地内嵌进脚本：封住 `</` 后放进 <script> 不会提前闭合脚本块；
            // 序列化为 JSON 字符串字面量（自带引号与内部转义），脚本侧直接求值即可。
            string safe = Newtonsoft.Json.JsonConvert.SerializeObject(callbackUrl).Replace("</", "<\\/");

            // The template holds the __JSURL__ placeholder, which is later replaced with the JSON
            // string literal for the callback.
            string html = "<!DOCTYPE html>\n<html lang='zh-CN'>\n<head>\n<meta charset='utf-8'>\n<meta name='viewport' content='width=device-width,initial-scale=1'>\n<title>连接成功 - WorkBuddy</title>\n<style>\n"
                + "body{margin:0;padding:0;background:#f5f7fa;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI','Microsoft YaHei',sans-serif;}\n"
                + ".box{max-width:520px;margin:12vh auto;background:#fff;border-radius:12px;box-shadow:0 8px 30px rgba(0,0,0,.08);padding:48px 40px;text-align:center;}\n"
                + ".icon{width:64px;height:64px;margin:0 auto 20px;border-radius:50%;background:#e8f7ee;color:#22a06b;font-size:36px;line-height:64px;}\n"
                + "h1{font-size:22px;color:#1f2329;margin:0 0 12px;}\n"
                + "p{font-size:15px;color:#646a73;margin:0 0 28px;line-height:1.7;}\n"
                + "button{background:#3370ff;color:#fff;border:0;border-radius:6px;padding:11px 24px;font-size:14px;cursor:pointer;}\n"
                + "button:hover{background:#245bdb;}\n"
                + ".hint{font-size:12px;color:#8f959e;margin-top:20px;}\n"
                + "</style>\n</head>\n<body>\n<div class='box'>\n"
                + "  <div class='icon'>&#10003;</div>\n"
                + "  <h1>WorkBuddy 已连接成功</h1>\n"
                + "  <p>请返回 WorkBuddy 界面查看</p>\n"
                + "  <button id='btnOpen' type='button'>重新打开 WorkBuddy</button>\n"
                + "  <div class='hint'>如果 WorkBuddy 没有自动弹出，请点击上面的按钮</div>\n"
                + "</div>\n"
                + "<script>\n"
                + "(function(){\n"
                + "  var url = __JSURL__;\n"
                + "  function openApp(){ window.location.href = url; }\n"
                + "  document.getElementById('btnOpen').addEventListener('click', openApp);\n"
                + "  setTimeout(openApp, 300);\n"
                + "})();\n"
                + "</script>\n</body>\n</html>";

            // After the replacement, the page script opens the callback 300 ms after load, and the
            // button repeats the same navigation.
            string page = html.Replace("__JSURL__", safe);
            return this.Content(page, "text/html; charset=utf-8");
        }

        // ---------- 密码学小工具 ----------
        private static string NewTicketId()
        {
            // 32 bytes from the cryptographic generator encode to 43 base64url characters once the
            // single '=' is trimmed.
            var buff = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) rng.GetBytes(buff);
            return Base64Url(buff);
        }

        private static string Sha256Base64Url(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Encoding.ASCII turns any non-ASCII character into '?'. PKCE verifiers use only
                // unreserved ASCII characters.
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(input)));
            }
        }

        private static string Base64Url(byte[] buff)
        {
            // Converts standard Base64 to base64url by mapping '+' to '-' and '/' to '_' and
            // dropping '=' padding.
            return Convert.ToBase64String(buff).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        /// <summary>动态客户端注册结果的最小结构（RFC 7591）；只保留回显需要的字段。</summary>
        private sealed class RegisteredClient
        {
            /// <summary>
            /// Exists only while Register builds its response and is never stored.
            /// </summary>
            public string ClientId = "";
            public long IssuedAt;
            public string ClientName = "";
            public string[] RedirectUris = new string[0];
            public string[] GrantTypes = new string[0];
            public string[] ResponseTypes = new string[0];
            public string Scope = "";
        }
    }
}
