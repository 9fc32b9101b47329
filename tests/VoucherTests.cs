/*
 * Drives a full AppScene, which is the app plus an in-process server, through tattoo voucher
 * purchases, login caching, a restart, logout and a list download. Each test checks the server's
 * log lines, the server's voucher list, the UserController cache, the cache files under DataPath
 * and the popups shown. LogInAs registers the account and then logs in. Add and the Until calls
 * take a log-line count before acting and wait until it rises, so a wait never matches a line
 * written earlier.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ApiServer;
using Xunit;
using britevex;
using britevex.backpack;
using britevex.types;

namespace Tests
{
	public class VoucherTests
	{
		[Fact]
		public void Paid_purchase_is_posted_cached_and_My_Tattoos_slides_in()
		{
			using AppScene app = new AppScene();
			LogInAs(app, "ann@example.com");
			// The token is marked paid before it is added, so the server accepts it with 201
			// rather than 422.
			app.Server.Billing.MarkPaid("paid-1");
			// the store's callback arrives while the login's voucher list request is still running
			Add(app, "paid-1");

			Assert.Contains("POST /tattoo_vouchers -> 201", app.Log);
			// Assert.Single returns the only voucher and fails on zero or several.
			Voucher posted = Assert.Single(app.Server.Vouchers);
			Assert.Equal(1, posted.UserId);
			Assert.Equal("7", posted.StoreId);
			TattooVoucherInfo cached = Assert.Single(UserController.theUserController.getMyTattooVouchers());
			Assert.Equal(posted.Id.ToString(), cached.voucherid);
			app.WaitForLog("POPOVER: ShowMyTattoos");
			Assert.True(app.Active("PopoverGUIMyTattoos"));
		}

		[Fact]
		public void Unverified_purchase_and_a_token_added_twice_show_their_popups_and_keep_only_the_accepted_voucher()
		{
			using AppScene app = new AppScene();
			LogInAs(app, "ann@example.com");

			Add(app, "unpaid-1");
			Assert.Contains("POST /tattoo_vouchers -> 422", app.Log);
			Assert.Equal("Verification server was not able to process this transaction unpaid-1", app.Text("GeneralWarningWindow_Text"));
			Assert.Empty(app.Server.Vouchers);
			Assert.Empty(UserController.theUserController.getMyTattooVouchers());

			app.Server.Billing.MarkPaid("paid-2");
			Add(app, "paid-2");
			// The same token is sent again. The server answers 400 and still holds one voucher.
			Add(app, "paid-2");
			Assert.Contains("POST /tattoo_vouchers -> 400", app.Log);
			Assert.Equal("Tattoo Voucher already added: paid-2", app.Text("GeneralWarningWindow_Text"));
			Voucher posted = Assert.Single(app.Server.Vouchers);
			// the phone keeps the voucher the server accepted, with its id
			string saved = Assert.Single(Directory.GetFiles(Path.Combine(app.DataPath, "cache", "voucher")));
			Assert.Equal(posted.Id.ToString(), Storage.LoadData<TattooVoucherInfo>(saved).voucherid);
		}

		[Fact]
		public void Server_vouchers_are_cached_on_login_kept_over_a_restart_and_gone_after_logout()
		{
			using AppScene app = new AppScene();
			app.RegisterOnServer("ann@example.com", "secret1");
			// The server's list is only changed from the test while holding SyncRoot.
			lock (app.Server.SyncRoot)
				app.Server.Vouchers.Add(new Voucher { Id = 41, PurchaseToken = "old-1", UserId = 1, StoreId = "7" });
			// Before login the cache is null, not an empty list. Logout returns it to null.
			Assert.Null(UserController.theUserController.getMyTattooVouchers());

			app.LogIn("ann@example.com", "secret1");
			app.Until(() => UserController.theUserController.getMyTattooVouchers().Count == 1, "the server's voucher cached");

			// the server forgets it: after the restart it can only come from the cache
			lock (app.Server.SyncRoot)
				app.Server.Vouchers.Clear();
			int loggedIn = app.Count("transitioning to state LES_LOGGED_IN_ACTIVE");
			app.Restart();
			// After the restart the server has no vouchers, so the one found must come from the
			// cache on disk.
			app.Until(() => app.Count("transitioning to state LES_LOGGED_IN_ACTIVE") > loggedIn, "login after the restart");
			TattooVoucherInfo cached = Assert.Single(UserController.theUserController.getMyTattooVouchers());
			Assert.Equal("old-1", cached.purchasetoken);
			Assert.Equal("41", cached.voucherid);

			int loggedOut = app.Count("transitioning to state LES_NEEDS_LOGIN");
			app.Do("tap LoginEngine Action_Logout");
			app.Until(() => app.Count("transitioning to state LES_NEEDS_LOGIN") > loggedOut, "logout");
			Assert.Null(UserController.theUserController.getMyTattooVouchers());
			Assert.Empty(Directory.GetFiles(Path.Combine(app.DataPath, "cache", "voucher")));

			// the next user of the phone does not get them
			LogInAs(app, "bob@example.com");
			// An empty list rather than null shows that bob's login loaded a list from the server,
			// and that list held nothing for him.
			Assert.Empty(UserController.theUserController.getMyTattooVouchers());
		}

		[Fact]
		public void Voucher_list_is_downloaded_with_the_session_cookie()
		{
			using AppScene app = new AppScene();
			LogInAs(app, "ann@example.com");
			app.WaitForLog("GET /tattoo_vouchers/?user_id=1 -> 200");
			// Waiting for idle keeps the login's own voucher request from reaching the new host.
			app.WaitForPhoneIdle();
			// Port 0 lets the OS choose a free port. The listener is stopped at once so
			// HttpListener can bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			using HttpListener host = new HttpListener();
			host.Prefixes.Add(url + "/");
			host.Start();
			List<string> cookies = new List<string>();
			Task serving = Task.Run(() =>
			{
				// The loop ends after two voucher requests, the list and its download. Any other
				// path gets 404 and is not counted.
				while (cookies.Count < 2)
				{
					// the marker fetch may ask here too: only the voucher requests are answered
					HttpListenerContext ctx = host.GetContext();
					if (ctx.Request.Url.AbsolutePath == "/tattoo_vouchers/")
					{
						cookies.Add(ctx.Request.Headers["Cookie"]);
						ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("[]"));
					}
					else
						ctx.Response.StatusCode = 404;
					ctx.Response.Close();
				}
			});

			// This points the client at the local host, so requestMyTattooVoucherList sends its
			// requests there.
			britevex.canvas.SplashController.url = url;
			britevex.comm.Phone.thePhone.requestMyTattooVoucherList();
			app.Until(() => serving.IsCompleted, "the list and its download");
			// Each answered voucher request must carry the session cookie.
			Assert.All(cookies, cookie => Assert.StartsWith("session=", cookie));
		}

		static void LogInAs(AppScene app, string email)
		{
			app.RegisterOnServer(email, "secret1");
			app.LogIn(email, "secret1");
		}

		static void Add(AppScene app, string purchaseToken)
		{
			int done = app.Count("Adding Tattoo Voucher... DONE");
			app.Do("purchase 7 tattoo_voucher " + purchaseToken);
			app.Until(() => app.Count("Adding Tattoo Voucher... DONE") > done, "voucher " + purchaseToken + " posted");
		}
	}
}
