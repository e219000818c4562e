/*
 * Sets up and starts the ASP.NET Core host. It registers MVC with Newtonsoft JSON, a custom model
 * binder, two global filters, response compression, raised upload limits, sessions, a cache and
 * three singleton SOAP services. It then builds the app, wires the middleware in order and maps
 * routes and the SOAP endpoints.
 */
using EsWeb;
using EsWeb.Models;
using EsWeb.Utility;
using EsWeb.WebService;

using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.VisualBasic;

using SoapCore;

var b = WebApplication.CreateBuilder(args)!;
b.Services.AddSingleton<IHostedService, AppLifetime>();
b.Services.AddMvc().AddNewtonsoftJson().AddWebApiConventions().AddMvcOptions(opt => {
	// Inserting at index 0 means this provider is asked before the built-in binders, so it takes
	// precedence for any type it handles.
	opt.ModelBinderProviders.Insert(0, new ModelBinderProvider());
	opt.Filters.Add(new JwtAuthFilter());
	opt.Filters.Add(new ErrFilter());
});
b.Services.AddResponseCompression(opt => {
	opt.EnableForHttps=true;
	opt.Providers.Add<BrotliCompressionProvider>();
	opt.Providers.Add<GzipCompressionProvider>();
	// JSON and HTML are added to the default MIME list so API and page responses are compressed
	// too.
	opt.MimeTypes=ResponseCompressionDefaults.MimeTypes.Concat(new string[] { "application/json", "text/html" });
});
b.Services.Configure<BrotliCompressionProviderOptions>(opt => opt.Level=System.IO.Compression.CompressionLevel.Optimal);
b.Services.Configure<GzipCompressionProviderOptions>(opt => opt.Level=System.IO.Compression.CompressionLevel.Fastest);
//file upload
b.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(opt => {
	// Raised to int.MaxValue (about 2 GB) so large multipart uploads aren't cut off by the form
	// defaults.
	opt.MultipartBodyLengthLimit=int.MaxValue;
	opt.ValueCountLimit=int.MaxValue;
});
b.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(opt => {
	// Kestrel checks its own body size limit separately, so it is raised here as well.
	opt.Limits.MaxRequestBodySize=int.MaxValue;
});
b.Services.AddSession();
App.AddCache(b.Services);
b.Services.AddHttpContextAccessor();
b.Services.AddSoapCore();
b.Services.AddSingleton<IDataQuery26, DataQuery26>();
b.Services.AddSingleton<IUserManage26, UserManage26>();
b.Services.AddSingleton<IDataUpload26, DataUpload26>();
b.Services.AddSoapMessageProcessor<SoapMessageProcessor>(lifetime: ServiceLifetime.Singleton);
b.Services.AddSoapServiceOperationTuner<ServiceOperationTuner>();
var app = b.Build();
App.LoadAppName(app);
var WebHost = app.Services.GetService<IWebHostEnvironment>();

if (!app.Environment.IsDevelopment()) {
	app.UseExceptionHandler("/Home/Error");
	app.UseHsts();
}
app.UseSession(new SessionOptions { IdleTimeout=TimeSpan.FromMinutes(EsWeb.Util.GetSetting("SessionTimeout", 20)) });
app.UseResponseCompression();
// Runs before HTTPS redirection so a proxy's X-Forwarded-Proto sets the request scheme before the
// redirect check.
app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders=Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor|Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto });
app.UseHttpsRedirection();
app.UseStaticFiles();
RouteConfig.UseStaticDir(app, new string[] { "chart", "Images", "Content" });
app.UseRouting();

// Must sit between UseRouting and UseEndpoints so the selected endpoint's metadata is available.
app.UseAuthorization();

RouteConfig.MapRouting(app);


app.UseEndpoints(points => {
	points.UseSoapEndpoint<IDataQuery26>("/DataQuery.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer, false, null, null, true, true, null
	);
	points.UseSoapEndpoint<IUserManage26>("/UserManage.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer, false, null, null, true, true, null
	);
	points.UseSoapEndpoint<IDataUpload26>("/DataUpload.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer, false, null, null, true, true, null
	);

});
App.Init(app);
app.Run();
