/*
 * Registers the site's conventional MVC routes and its static-file folders as extension methods on
 * WebApplication. MapRouting adds named routes in a fixed sequence: literal OAuth and discovery
 * paths, per-platform login and work-item links under WxLink, dinglink and fslink, mobile entry
 * points, several api patterns, and a final catch-all default. UseStaticDir creates each requested
 * folder under the content root if it is missing and serves it under a URL prefix with the same
 * name. When more than one conventional route matches a request, the one registered earlier wins,
 * so the position of each call decides which controller handles a path.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

public static class RouteConfig {

	/// <summary>
	/// Specific, literal and constrained patterns come first and the catch-all default comes last.
	/// Moving a broad pattern such as {action}/{id} or api/{controller}/{action}/{id?} higher would
	/// let it take requests meant for the narrower routes after it.
	/// </summary>
	public static void MapRouting(this WebApplication app) {

		// Only "/external" and "/sellario" reach UserController through this route.
		app.MapControllerRoute(
			 name: "external",
			 pattern: "{action}",
			 defaults: new { controller = "User" },
			 constraints: new { action = @"^(external|sellario)$" }
		 );


		// Maps the bare paths /MDMUser and /MDMDept to the Add action of the controller with that
		// name. Any other single segment skips this route.
		app.MapControllerRoute(
				 name: "MDM",
				 pattern: "{controller}",
				 defaults: new { action = "Add" },
				 constraints: new { controller = @"^(MDMUser|MDMDept)$" }

			);
		{
			// 添加OAuth路由
			app.MapControllerRoute(
				name: "mcp_oauth_authorize",
				pattern: "authorize",
				defaults: new { controller = "McpOAuth2", action = "Authorize" });


			// /token is handled by the Exchange action, not by an action named Token. Like
			// /authorize and /register, it is registered before the default route, which would
			// otherwise read the segment as a controller name.
			app.MapControllerRoute(
				name: "mcp_oauth_token",
				pattern: "token",
				defaults: new { controller = "McpOAuth2", action = "Exchange" });  

			app.MapControllerRoute(
				name: "mcp_oauth_register",
				pattern: "register",
				defaults: new { controller = "McpOAuth2", action = "Register" });

			app.MapControllerRoute(
				name: "mcp_oauth_metadata",
				pattern: ".well-known/oauth-authorization-server",
				defaults: new { controller = "McpOAuth2", action = "Metadata" });

			// Both discovery paths, the OAuth server metadata path and the OpenID configuration
			// path, return the same Metadata action.
			app.MapControllerRoute(
				name: "mcp_oauth_metadata_oidc",
				pattern: ".well-known/openid-configuration",
				defaults: new { controller = "McpOAuth2", action = "Metadata" });

			// 添加系统能力路由
			app.MapControllerRoute(
				name: "api_mcp",
				pattern: "api/mcp/{action}/{id?}",
				defaults: new { controller = "Mcp" });
				
		}
	  

		// For example, /api/Order/List/7 gives controller Order, action List and id 7. The action
		// has no default, so a path with only one segment after api never matches here.
		app.MapControllerRoute(
				 name: "api",
				 pattern: "api/{controller}/{action}/{id?}"
			);


		// Matches only /api/getconfig. Because it comes before the WebApi route, that path goes to
		// User.getconfig rather than WebApi.getconfig.
		app.MapControllerRoute(
				 name: "api_getconfig",
				 pattern: "api/getconfig",
				 defaults: new { controller = "User", action = "getconfig" }
			);
		// For example, /imgs/a/b.png goes to File.Img with dir "a" and name "b.png".
		app.MapControllerRoute(
				 name: "img",
				 pattern: "imgs/{dir}/{name}",
				 defaults: new { controller = "File", action = "Img" }

			);
		app.MapControllerRoute(
				 name: "notice-html",
				 pattern: "notice",
				 defaults: new { controller = "Notice", action = "List" }

			);

		// Sends /design, /tmpdesign, /sysadm, /rep-case and /wps to Home.Html, passing that word
		// as the id. Other one-segment paths fall through to later routes.
		app.MapControllerRoute(
				 name: "html",
				 pattern: "{id?}",
				 defaults: new { controller = "Home", action = "Html" },
				 constraints: new { id = "^(design|tmpdesign|sysadm|(rep-case)|wps)$" }

			);

		// A two-segment path that no earlier route claims is tried as a Home action with an id.
		// Because this route sits before the default route, a path whose first segment names a
		// Home action reaches Home rather than a controller of that name.
		app.MapControllerRoute(
				 name: "html-action", 
				 pattern: "{action}/{id}",
				 defaults: new { controller = "Home", action = "Html" }

			);
		app.MapControllerRoute( 
				 name: "html-wps",
				 pattern: "wps-ribbon/{id}",
				 defaults: new { controller = "Home", action = "Html" },
				 constraints: new { id = "^(page)$" }

			);

		// The AppLogin segment is literal and agentId is required. /WxLink/AppLogin/12 lands here
		// first, while /WxLink/AppLogin with no id falls to the next route, whose action
		// constraint also allows AppLogin.
		app.MapControllerRoute(
			  name: "iesweb",
			  pattern: "WxLink/AppLogin/{agentId}",
			  defaults: new { controller = "WxLink", action = "AppLogin" }
		 );

		app.MapControllerRoute(
			  name: "wxlink",
			  pattern: "WxLink/{action}/{agentId?}/{wiId?}",
			  defaults: new { controller = "WxLink"  },
			  constraints: new { action = @"^(AppLogin|DoWi|Todo|Done|Main)$" }
		 );
		app.MapControllerRoute(//小程序login
			  name: "wxlink-LoginFromMiniProgram",
			  pattern: "WxLink/LoginFromMiniProgram/{code?}",
			  defaults: new { controller = "WxLink", action = "LoginFromMiniProgram" }
		 );
		// This is the longer form of the mini-program login path, which carries optional rtid and
		// rcid after code.
		app.MapControllerRoute(//小程序login
			 name: "wxlink-LoginFromMiniProgram",
			 pattern: "WxLink/LoginFromMiniProgram/{code?}/{rtid?}/{rcid?}",
			 defaults: new { controller = "WxLink", action = "LoginFromMiniProgram" }
		);
		// agentId must be all digits, so /WxLink/15 opens Index with agentId 15, while /WxLink/abc
		// does not match here.
		app.MapControllerRoute(
			  name: "wxlink-Index",
			  pattern: "WxLink/{agentId?}",
			  defaults: new { controller = "WxLink", action = "Index" },
			   constraints: new { agentId = "^(\\d+)$" }
		 );

		app.MapControllerRoute(
			  name: "wxlink-MpIndex",
			  pattern: "MpWxLink/{appId?}",
			  defaults: new { controller = "WxLink", action = "MpIndex" }
		 );

		app.MapControllerRoute(
			  name: "wxlink-OpenTmp",
			  pattern: "WxApp/OpenTmp/{wx?}/{id?}",
			  defaults: new { controller = "WxLink", action = "OpenTmp" }
		 );


		app.MapControllerRoute(
			  name: "wxlink-DoQry",
			  pattern: "WxApp/DoQry/{agentId?}",
			  defaults: new { controller = "WxLink", action = "DoQry" }
		 );


		app.MapControllerRoute(
			  name: "dinglink-AppLogin",
			  pattern: "dinglink/AppLogin/{agentId?}",
			  defaults: new { controller = "DingLink", action = "AppLogin" }
		 );

		// Login needs all three values. For example, /dinglink/login/3/xyz/88 gives agentId 3,
		// code xyz and wiId 88.
		app.MapControllerRoute(
			  name: "dinglink-Login",
			  pattern: "dinglink/login/{agentId}/{code}/{wiId}",
			  defaults: new { controller = "DingLink", action = "Login" }
		 );

		app.MapControllerRoute(
			  name: "dinglink-Index",
			  pattern: "dinglink/{agentId?}",
			  defaults: new { controller = "DingLink", action = "Index" }
		 );


		 
		// Two segments after dinglink, as in /dinglink/5/77, reach DoWi with agentId 5 and wiId
		// 77. /dinglink/AppLogin/5 also fits this shape, but the earlier AppLogin route takes it.
		app.MapControllerRoute(
			  name: "dinglink-DoWi",
			  pattern: "dinglink/{agentId}/{wiId}",
			  defaults: new { controller = "DingLink", action = "DoWi" }
		 );


		// This explicit dowi form has four segments, so it cannot collide with the two-value form
		// above.
		app.MapControllerRoute(
			  name: "dinglink-DoWi2",
			  pattern: "dinglink/dowi/{agentId}/{wiId}",
			  defaults: new { controller = "DingLink", action = "DoWi" }
		 );


		// The fslink routes repeat the dinglink layout for the FsLink controller, in the same
		// order and for the same reasons.
		app.MapControllerRoute(
			 name: "fs-AppLogin",
			 pattern: "fslink/AppLogin/{agentId?}",
			 defaults: new { controller = "FsLink", action = "AppLogin" }
		 );

		app.MapControllerRoute(
			  name: "fs-Login",
			  pattern: "fslink/login/{agentId}/{code}/{wiId}",
			  defaults: new { controller = "FsLink", action = "Login" }
		 );

		app.MapControllerRoute(
			  name: "fs-Index",
			  pattern: "fslink/{agentId?}",
			  defaults: new { controller = "FsLink", action = "Index" }
		 );



		app.MapControllerRoute(
			  name: "fs-DoWi",
			  pattern: "fslink/{agentId}/{wiId}",
			  defaults: new { controller = "FsLink", action = "DoWi" }
		 );


		app.MapControllerRoute(

			  name: "fs-DoWi2",
			  pattern: "fslink/dowi/{agentId}/{wiId}",
			  defaults: new { controller = "FsLink", action = "DoWi" }
		 );

		//移动APP的Webapi
		app.MapControllerRoute(
			name: "M",
			pattern: "app",
			defaults: new { controller = "M", action = "Setup" }

	   );
		app.MapControllerRoute(
			 name: "M-Index",
			 pattern: "m",
			 defaults: new { controller = "M", action = "Index" }

		);
		// /Form/NewForm goes to MbForm.NewFormFromOuterLink rather than to a controller named
		// Form.
		app.MapControllerRoute(
		   name: "MbForm",
		   pattern: "Form/NewForm",
		   defaults: new { controller = "MbForm", action = "NewFormFromOuterLink" }
  
	  );
		app.MapControllerRoute(
			name: "M-LoginFromApp",
			pattern: "m/loginfromapp",
			defaults: new { controller = "M", action = "LoginFromApp" }

		);
		app.MapControllerRoute(
			  name: "M",
			  pattern: "app",
			  defaults: new { controller = "M", action = "Setup" }

		 );

		app.MapControllerRoute(
			name: "MbOpenInterface",
			pattern: "api/MbOpenInterface/{action}/{id?}",
			defaults: new { controller = "MbOpenInterface"}

		);
		// Catches one segment after api: /api/ping goes to WebApi.ping. The exception is
		// /api/getconfig, which the earlier api_getconfig route takes.
		app.MapControllerRoute(
			name: "WebApi",
			pattern: "api/{action}",
			defaults: new { controller = "WebApi" }

		);

		// This is the last resort. / goes to Home.Index, /User goes to User.Index, and
		// /User/Edit/4 goes to User.Edit with id 4.
		app.MapControllerRoute(
			 name: "default",
			 pattern: "{controller=Home}/{action=Index}/{id?}");
	}

	/// <summary>
	/// Consider a name such as "docs". The method first ensures ContentRoot/docs exists, then adds
	/// a static-file middleware so that /docs/a.pdf is served from ContentRoot/docs/a.pdf. The
	/// folder is created first because PhysicalFileProvider throws when its root directory is
	/// missing. Each name adds its own middleware, in call order.
	/// </summary>
	public static void UseStaticDir(this WebApplication app,params string[] subdirs) {

		var filePath = app.Environment.ContentRootPath;
		foreach (var dir in subdirs)
		{
			var pPath = Path.Combine(filePath, dir);
			if (!Directory.Exists(pPath))
			{
				Directory.CreateDirectory(pPath);
			}


			app.UseStaticFiles(new StaticFileOptions()
			{
				FileProvider = new PhysicalFileProvider(
					 pPath),
				RequestPath = new PathString("/" + dir),
				ServeUnknownFileTypes = true // a signature's picture is written under its name, which has no extension of its own
			});
			Console.WriteLine(string.Format("UseStaticFiles {0}: {1}",dir, pPath));
		}


	}
}
