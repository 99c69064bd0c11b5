/*
 * Sets up the ASP.NET Core host. ConfigureServices registers MVC without endpoint routing,
 * sessions, an open CORS policy, authentication, authorization and Brotli/Gzip compression.
 * Configure builds the request pipeline in order, and its centre is an inline middleware with
 * several jobs: it finds the caller's IP, restores logins from the landaria_plc cookie through
 * SecurityHelper, limits /api/ to local addresses, and guards .html pages and "/" with a salted
 * MD5 challenge. Session keys session_salt, session_authkey and session_redirect carry the login
 * across requests, so UseSession must come before that middleware. Static files and then MVC only
 * run for requests the middleware passes on.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;
using System.Linq;
using NorveRix;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TalneNia.Extend;
using System.Threading.Tasks;
using TalneNia;
using TalneNia.Utility;
using System.IO.Compression;
using System.Net;

namespace IXDELIA
{
	public class Startup
	{
		/// <summary>
		/// Serves as the default for the stored password setting, and is compared with it to reject
		/// remote logins that still use default credentials.
		/// </summary>
		private const string REMOTE_DEFAULT_PASSWORD_HASH = "5f933566e6a228758725650790720349";

		public Startup(IConfiguration configuration)
		{
			this.Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		public void ConfigureServices(IServiceCollection services)
		{
			services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
			{
				// Lets code read and write request and response streams synchronously, which
				// Kestrel otherwise refuses with an exception; the next block does the same for
				// IIS.
				options.AllowSynchronousIO = true;
			});
			services.Configure<IISServerOptions>(options =>
			{
				options.AllowSynchronousIO = true;
			});

			// Endpoint routing is switched off because Configure ends with UseMvc, which needs the
			// older MVC router.
			services.AddMvc(option => option.EnableEndpointRouting = false);

			services.AddSession(options =>
			{
				// The idle timeout also bounds a login, because the auth key lives in session
				// state and disappears when the session expires.
				options.IdleTimeout = System.TimeSpan.FromMinutes(180); // 3 hours
			});

			// Named policy applied by UseCors("AllowPolicy") in Configure.
			services.AddCors(o => o.AddPolicy("AllowPolicy", builder =>
			{
				builder.AllowAnyOrigin()
					   .AllowAnyMethod()
					   .AllowAnyHeader();
			}));

			services.AddAuthentication();

			//adding authorization
			services.AddAuthorization(options =>
			   options.AddPolicy("Authenticated",
				   policy => policy.RequireAuthenticatedUser()));

			// Providers are registered here, but compression only runs when the UseCompression
			// setting enables UseResponseCompression in Configure.
			services.AddResponseCompression(options =>
			{
				options.Providers.Add<BrotliCompressionProvider>();
				options.Providers.Add<GzipCompressionProvider>();
			});

			services.Configure<GzipCompressionProviderOptions>(options =>
			{
				options.Level = CompressionLevel.Fastest;
			});
		}

		/// <summary>
		/// Hash source and return result
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		private string MD5(string source)
		{
			//converting Hash Key from string to byte array 
			var byteData = new UTF8Encoding().GetBytes(source);

			//implimatting md5 hashing
			byte[] hash = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(byteData);

			// BitConverter gives dash-separated uppercase hex, so bytes 0xAB,0x01 become "AB-01"
			// and end as "ab01". The client's hash must match this lowercase form exactly.
			string result = BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();

			return result;
		}

		private string GetUserIP(HttpContext context)
		{
			string ip = GetUserIPInner(context);

			if (ip.StartsWith("::ffff:"))
			{
				// IPv4 mapped onto IPv6 - we only want the IPv4 part
				ip = ip.Replace("::ffff:", "");
			}

			return ip;
		}

		/// <summary>
		/// Uses a forwarded address only when the direct peer is itself local, so a distant client
		/// cannot choose its own IP by sending the headers. Otherwise the socket address is used.
		/// </summary>
		private string GetUserIPInner(HttpContext context)
		{
			IPAddress remoteAddress = context.Connection.RemoteIpAddress;
			string remoteIp = remoteAddress.ToString();

			// Forwarding headers are only honoured when the request arrives through a proxy on the local network
			if (IsLocalPeer(remoteAddress))
			{
				string forwardedIp = GetForwardedIP(context);
				if (forwardedIp != null)
				{
					return forwardedIp;
				}
			}

			return remoteIp;
		}

		private static bool IsLocalPeer(IPAddress remoteAddress)
		{
			if (remoteAddress == null)
			{
				return false;
			}

			if (IPAddress.IsLoopback(remoteAddress))
			{
				return true;
			}

			IPAddress peer = remoteAddress.IsIPv4MappedToIPv6 ? remoteAddress.MapToIPv4() : remoteAddress;
			return NetworkHelper.IsLocalAddress(peer.ToString());
		}

		private string GetForwardedIP(HttpContext context)
		{
			var headerXRealIP = context.Request.Headers["X-Real-IP"];

			if (!string.IsNullOrEmpty(headerXRealIP))
			{
				var headerXRealIPValue = headerXRealIP.ToString().Split(',');
				if (headerXRealIPValue.Length > 0)
				{
					var ip = headerXRealIPValue[0];
					if (ip.Contains('.'))
					{
						if (!NetworkHelper.IsLocalAddress(ip))
						{
							return ip;
						}
					}
				}
			}

			var headerXforIP = context.Request.Headers["X-Forwarded-For"];

			if (!string.IsNullOrEmpty(headerXforIP))
			{
				var headerXforIPValue = headerXforIP.ToString().Split(',');
				if (headerXforIPValue.Length > 0)
				{
					var ip = headerXforIPValue[0];
					if (ip.Contains('.'))
					{
						if (!NetworkHelper.IsLocalAddress(ip))
						{
							return ip;
						}
					}
				}
			}

			return null;
		}

		public void Configure(IApplicationBuilder app, IHostingEnvironment env)
		{
			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}

			app.UseAuthentication();

			//default routes for my index.
			app.UseDefaultFiles();

			app.UseCors("AllowPolicy");

			bool enableCompression = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/UseCompression", true);

			if (enableCompression)
			{
				Logger.Info("Enabling web server response compression");
				app.UseResponseCompression();
			}
			else
			{
				Logger.Info("web server response compression disabled...");
			}

			// The same provider is passed to both static file handlers below.
			FileExtensionContentTypeProvider provider = new FileExtensionContentTypeProvider();

			//fix mime types for .js only.
			provider.Mappings[".js"] = "application/javascript";
			// Must run before the middleware below, which reads and writes context.Session;
			// session access without it throws InvalidOperationException.
			app.UseSession();

			app.Use(async (context, next) =>
			{
				// Allow rewinding HTTP body
				context.Request.EnableBuffering();
				// Buffering is enabled before the login middleware and MVC, so anything further
				// down can read the request body more than once.
				await next();
			});

			// Handles logging and access by path prefix. /service calls may have their session
			// restored from the cookie, and /api/ calls from non-local IPs stop here. .html pages
			// and "/" pass only with a session_authkey; otherwise they are sent through the salted
			// login exchange. Returning Task.CompletedTask without calling next ends the request
			// with whatever response has been set.
			app.Use((context, next) =>
			{
				string ip = GetUserIP(context);
				byte[] authHash = null;
				bool logRequest = true;

				if (context.Request.Path.Value.StartsWith("/service"))
				{
					if (context.Request.Query.TryGetValue("method", out var method))
					{
						// This branch only tries to restore a missing auth key from the cookie;
						// the request continues to later handlers whether or not that succeeds.
						if (!context.Session.TryGetValue("session_authkey", out authHash))
						{
							// Check if it's an autologin attempt
							string plcHash = null;

							if (context.Request.Cookies.TryGetValue("landaria_plc", out plcHash))
							{
								// SecurityHelper returns the session id registered for this IP and
								// cookie value, or null if it does not recognise the pair.
								string sid = SecurityHelper.GetInstance().ActiveFromPLC(ip, plcHash);

								if (sid != null)
								{
									authHash = Encoding.UTF8.GetBytes(sid);
									context.Session.Set("session_authkey", authHash);
									return next();
								}
							}
						}

						string methodString = method.ToString();

						// Exclude server status requests from the main log to save space
						if (methodString != "system.status")
						{
							Logger.Debug("Got request [" + ip + "]: " + context.Request.Path.Value + " (" + method.ToString() + ")");
						}

						// Logout
						if (methodString == "session.logout")
						{
							string plcHash = null;
							if (context.Request.Cookies.TryGetValue("landaria_plc", out plcHash))
							{
								SecurityHelper.GetInstance().DeactivatePLC(ip, plcHash);
							}

							// Removing the key forces the next page request back through the login
							// exchange.
							context.Session.Remove("session_authkey");
						}

						// Cleared so the generic log line below does not repeat the one just
						// written.
						logRequest = false;
					}
				}
				else if (context.Request.Path.Value.StartsWith("/api/"))
				{
					logRequest = false;

					// Only allow local callers
					if (!NetworkHelper.IsLocalAddress(ip))
					{
						// The pipeline stops without a body, so the response keeps the default
						// status of 200.
						return Task.CompletedTask;
					}
				}
				else if (context.Request.Path.Value.StartsWith("/activity"))
				{
					// Log Activity requests at a lower level, don't show these in the main logs
					logRequest = false;
					Logger.Verbose("Got request [" + ip + "]: " + context.Request.Path.Value);
				}

				if (logRequest)
				{
					Logger.Debug("Got request [" + ip + "]: " + context.Request.Path.Value);
				}

				if (context.Request.Path.Value.EndsWith(".html") || context.Request.Path.Value == "/")
				{
					if (!context.Session.TryGetValue("session_authkey", out authHash))
					{
						// Check if it's an autologin attempt
						string plcHash = null;

						if (context.Request.Cookies.TryGetValue("landaria_plc", out plcHash))
						{
							string sid = SecurityHelper.GetInstance().ActiveFromPLC(ip, plcHash);

							if (sid != null)
							{
								authHash = Encoding.UTF8.GetBytes(sid);
								context.Session.Set("session_authkey", authHash);
								return next();
							}
						}
					}

					// Pages without an auth key go through this flow. A session with no salt drops
					// to the block at the end, which stores a salt and redirects to
					// login.html?salt=. Loading that URL serves the page, because the session now
					// has a salt and the query has one. Submitting login.html?hash= then checks
					// the hash against the salt held in the session, not the one in the query
					// string.
					if (!context.Session.TryGetValue("session_authkey", out authHash))
					{
						// Make sure we have a salt
						if (!context.Session.TryGetValue("session_salt", out var salt))
						{
							salt = null;
						}

						if (salt != null)
						{
							// Check if it's a login html request

							if (context.Request.Path.Value.EndsWith("login.html"))
							{
								// Check if this is a request to login
								if (context.Request.Query.TryGetValue("hash", out var hashes))
								{
									authHash = null;
									if (context.Session.TryGetValue("session_salt", out authHash))
									{
										bool local = true;
										if (Regex.Match(ip, "(^127\\.0\\.0\\.1)|(^10\\.)|(^172\\.1[6-9]\\.)|(^172\\.2[0-9]\\.)|(^172\\.3[0-1]\\.)|(^192\\.168\\.)").Success ||
											(ip.Contains(":") && (ip.ToLower().StartsWith("fe") || ip.ToLower().StartsWith("fd") || (ip.ToLower().StartsWith("::1") || ip.ToLower().StartsWith("fe80:")))))
										{
											local = false;
										}

										string salted = Encoding.UTF8.GetString(authHash);

										String storedUsername = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Username", "admin");
										String storedPassword = SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/Password", REMOTE_DEFAULT_PASSWORD_HASH).ToLower();

										// The expected value is MD5 of salt, username and stored
										// password joined by colons. With salt "abc", user "admin"
										// and stored value "xyz", it is the MD5 of
										// "abc:admin:xyz".
										string finalHash = this.MD5(salted + ":" + storedUsername + ":" + storedPassword);
										string failMessage = "Login Failed";

										if (local)
										{
											if (SettingsHelper.GetInstance().GetSetting("/Settings/WebServer/AllowRemoteAPI", false) == false)
											{
												Logger.Error("Remote access not enabled");
												failMessage = "Remote access is not enabled";
												// "fail" is a marker value that the comparison below
												// excludes, so a client that sends hash=fail still
												// cannot match.
												finalHash = "fail";
											}
											else if (storedUsername == "admin" && storedPassword == REMOTE_DEFAULT_PASSWORD_HASH)
											{
												Logger.Error("Rejecting login attempt from remote user with default credentials. Change login credentials.");
												failMessage = "Remote login attempt with default credentials";
												finalHash = "fail";
											}
										}

										// If hash appears more than once in the query, only the
										// first value is compared.
										string pHash = hashes.FirstOrDefault();
										bool remembered = false;
										if (finalHash != "fail" && finalHash == pHash)
										{
											// Login Success

											// Generate an LID
											var guid = Guid.NewGuid();
											// The auth key is a new random GUID, unrelated to the
											// salt, so the salt cannot be reused as a login key.
											string lid = guid.ToString();
											authHash = Encoding.UTF8.GetBytes(lid);
											context.Session.Set("session_authkey", authHash);

											// Redirect
											var response = context.Response;
											response.StatusCode = 302;

											// With no channels defined, the user is sent to
											// settings first. A stored session_redirect then
											// overrides either target.
											if (Channel.LoadAll().Count == 0)
											{
												response.Headers["Location"] = "settings.html";
											}
											else
											{
												response.Headers["Location"] = "index.html";
											}

											byte[] redirectHeader = null;
											if (context.Session.TryGetValue("session_redirect", out redirectHeader))
											{
												string redirect = Encoding.UTF8.GetString(redirectHeader);
												// "/recordings.html?reload=true" becomes
												// "recordings.html". Targets containing "login" are
												// ignored, so a visit to login.html never becomes
												// the post-login destination.
												redirect = redirect.Replace("?reload=true", "");

												if (!redirect.Contains("login"))
												{
													if (redirect.StartsWith("/"))
													{
														redirect = redirect.Substring(1);
													}

													response.Headers["Location"] = redirect;
												}
											}

											string plcHash = null;
											string rememberCheck;
											if (context.Request.Query.TryGetValue("remember", out var rememberMe))
											{
												rememberCheck = rememberMe.FirstOrDefault();
												if (rememberCheck == "true")
												{
													guid = Guid.NewGuid();
													string rememberCode = guid.ToString();
													// The cookie value joins the login id and a second
													// GUID with '_'. It is kept for 365 days and marked
													// essential, so a cookie-consent policy does not
													// drop it.
													plcHash = lid + "_" + rememberCode;
													CookieOptions options = new CookieOptions();
													options.Expires = DateTime.Now.AddDays(365);
													options.IsEssential = true;
													response.Cookies.Append("landaria_plc", plcHash, options);
												}
											}

											// Generate an auth lookup for the IP
											SecurityHelper.GetInstance().ActivateSID(GetUserIP(context), lid, plcHash);
											if (remembered == true)
											{
												// Special case.
												SecurityHelper.GetInstance().MarkSessionAsGuest(lid);
											}
										}
										else
										{
											Logger.Error("Web login failed (" + ip + ")");

											var response = context.Response;
											response.StatusCode = 302;
											// The same session salt is sent back, so the user can
											// retry without starting a new exchange, and the
											// message is escaped for the URL.
											response.Headers["Location"] = "login.html?salt=" + salted + "&message=" + Uri.EscapeDataString(failMessage);
										}

										return Task.CompletedTask;
									}
									else
									{
										// Old salt? Make a new one.
										var guid = Guid.NewGuid();
										string saulted = guid.ToString();
										authHash = Encoding.UTF8.GetBytes(saulted);

										context.Session.Set("session_salt", authHash);

										var response = context.Response;
										response.StatusCode = 302;
										response.Headers["Location"] = "login.html?salt=" + saulted;

										return Task.CompletedTask;
									}
								}
								else
								{
									// Salt already supplied, serve the login page
									if (context.Request.Query.TryGetValue("salt", out var salts))
									{
										// The salt in the query is only checked for presence; the
										// session salt is what the login check uses.
										return next();
									}
									else
									{
										var guid = Guid.NewGuid();
										string salted = guid.ToString();
										authHash = Encoding.UTF8.GetBytes(salted);
										context.Session.Set("session_salt", authHash);

										var response = context.Response;
										response.StatusCode = 302;
										response.Headers["Location"] = "login.html?salt=" + salted;

										return Task.CompletedTask;
									}
								}
							}
						}

						// Any page that reaches here without a login gets a fresh salt and has its
						// path and query stored as session_redirect. Login.html lands here too on
						// a first visit, and its stored target is later ignored because it
						// contains "login".
						if (context.Request.Path.Value.EndsWith(".html") || context.Request.Path.Value == "/")
						{
							// Need to login - any page that's not login redirect to login
							// Reset Auth
							var guid = Guid.NewGuid();
							string saulted = guid.ToString();

							authHash = Encoding.UTF8.GetBytes(saulted);
							context.Session.Set("session_salt", authHash);

							// If user actually supplied a url, redirect to that once they're authed
							context.Session.Set("session_redirect", Encoding.UTF8.GetBytes(context.Request.Path.Value + context.Request.QueryString.Value));

							var response = context.Response;
							response.StatusCode = 302;
							response.Headers["Location"] = "login.html?salt=" + saulted;

							return Task.CompletedTask;
						}
					}
					else if (context.Request.Path.Value.EndsWith("login.html"))
					{
						var response = context.Response;
						response.StatusCode = 302;
						response.Headers["Location"] = "index.html";

						return Task.CompletedTask;
					}
				}
				// Everything not stopped above continues to the static file and MVC handlers.
				return next();
			});

			// The data-directory path is a fallback; the install's wwwroot is used whenever that
			// folder exists.
			string serverDir = SettingsHelper.GetInstance().GetDataDirectory() + "web" + Path.DirectorySeparatorChar + "nowhere";

			string installWebDir = SettingsHelper.GetInstance().GetInstallDirectory() + "wwwroot" + Path.DirectorySeparatorChar;
			if (Directory.Exists(installWebDir))
			{
				serverDir = installWebDir;
			}

			Logger.Debug("Using webroot: " + serverDir);

			app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(serverDir), ContentTypeProvider = provider });
			// HLS transcodes write their playlists and segments to <userdata>web/temp/, which their playlists name /temp/.
			string webTemp = SettingsHelper.GetInstance().GetUserDataDirectory() + "web" + Path.DirectorySeparatorChar + "temp";
			// Files under /temp share the .js content type mapping; this login middleware only
			// guards paths ending in .html and "/".
			app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(webTemp), RequestPath = "/temp", ContentTypeProvider = provider });

			// MVC comes last, so CommandController only receives /api/ calls that passed the
			// local-address check above.
			app.UseMvc();
		}
	}
}
