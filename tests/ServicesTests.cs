/*
 * Exercises Global's SMS, push and bank-token calls from end to end. Send results are checked by
 * the return value and by the last line the receiving service appended to its log. Token results
 * are checked through the rec_api_tokens and rec_api_requests tables. Every test shares the one
 * Global from Db, so a test that swaps a password, secret or URI puts the old value back in a
 * finally block before it asserts anything else. Token tests first empty rec_api_tokens and null
 * global.APIToken, so that getExistingToken has to request a new token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ReconciliationService;
using ReconciliationService.Model;
using Xunit;

namespace tests
{
    /// <summary>
    /// SMS, push and the bank API's token through Global, against the services stand-in, which
    /// appends what it accepts to /tmp/reconciliation-sent.log.
    /// </summary>
    public class ServicesTests
    {
        private readonly Global global = Db.Global;

        /// <summary>
        /// Reads the whole log and takes its final line, so each assertion sees only the most
        /// recent accepted request and assumes no other send lands between the call and the read.
        /// </summary>
        private static string LastSent()
        {
            return File.ReadAllLines("/tmp/reconciliation-sent.log").Last();
        }

        [Fact]
        public void ShortSmsGoesOutByTemplateSms()
        {
            Assert.True(global.SendDirectSMS("35799000001", "Your wallet was credited"));
            Assert.Contains("\"operation\": \"templateSMS\", \"numbers\": [\"35799000001\"], \"message\": \"Your wallet was credited\"", LastSent());
        }

        [Fact]
        public void LongSmsCarriesItsHexParts()
        {
            // With 170 characters the call takes the long form (unicodeMessage with sms_type_id 2)
            // instead of templateSMS; the expected hex parts come from GetLongMessage itself
            // rather than a fixed string.
            string message = new string('B', 170);
            Assert.True(global.SendDirectSMS("35799000002", message));
            Assert.Contains("\"unicodeMessage\": \"" + global.GetLongMessage(message) + "\", \"sms_type_id\": \"2\"", LastSent());
        }

        [Fact]
        public void NumberListGoesOutByBroadcast()
        {
            // A comma in the number argument switches the operation to broadcast, and each number
            // becomes its own array element in the given order.
            Assert.True(global.SendDirectSMS("35799000003,35799000004", "Maintenance tonight"));
            Assert.Contains("\"operation\": \"broadcast\", \"numbers\": [\"35799000003\", \"35799000004\"]", LastSent());
        }

        [Fact]
        public void WrongSmsPasswordIsNotSent()
        {
            string password = global.SMSPassword;
            // The password field holds an encrypted value, so the wrong password is encrypted the
            // same way before it is set; the real one is kept in a local and restored in finally
            // so later tests can still send.
            global.SMSPassword = new AESEncryptDecrypt.AESEncDecryption().AesEncryptString("wrong", "");
            try
            {
                Assert.False(global.SendDirectSMS("35799000005", "Not sent"));
            }
            finally
            {
                global.SMSPassword = password;
            }
            // A refused send appends nothing, so the last line must still belong to an earlier
            // message.
            Assert.DoesNotContain("35799000005", LastSent());
        }

        [Fact]
        public void PushGoesToTheOperationOfTheDeviceModel()
        {
            // The device model picks the operation: the iPhone model gives SendPushMsg2iPhone and
            // the Pixel model gives SendPushMsg2Android, with token, text and timestamp carried
            // into the payload.
            PushNotification push = new PushNotification { model = "iPhone 15", token = "apple-token", text = "Credited", flag = "1", timestamp = "20261214" };
            Assert.Equal("PASSED", global.sendPushNotificationToUser(push));
            Assert.Contains("\"operation\": \"SendPushMsg2iPhone\"", LastSent());
            push.model = "Pixel 8";
            push.token = "android-token";
            Assert.Equal("PASSED", global.sendPushNotificationToUser(push));
            Assert.Contains("\"token\": \"android-token\", \"text\": \"Credited\", \"timestamp\": \"20261214\", \"operation\": \"SendPushMsg2Android\"", LastSent());
        }

        private static long TokenRequests()
        {
            // Counts every logged request to the token URL, so a rise of exactly one across two
            // getExistingToken calls shows that only the first call went to the bank.
            return (long)Db.Scalar(Db.Logs, "select count(*) from rec_api_requests where url = '/oauth/token'");
        }

        [Fact]
        public void TokenIsCreatedStoredAndThenCached()
        {
            Db.Scalar(Db.Main, "delete from rec_api_tokens");
            global.APIToken = null;
            long requests = TokenRequests();
            // Highest ids before the call, so the secret scan below sees only rows this test
            // writes; coalesce turns an empty request table into 0.
            object[] since = { Db.Scalar(Db.Logs, "select max(id) from rec_logs"), Db.Scalar(Db.Logs, "select coalesce(max(id), 0) from rec_api_requests") };

            Token token = global.getExistingToken();
            Assert.Equal("Bearer", token.token_type);
            Assert.Equal(1L, Db.Count("rec_api_tokens where access_token = @p0", token.access_token));
            // The same reference shows that the second call returns the object cached in
            // global.APIToken instead of reading the table or requesting again.
            Assert.Same(token, global.getExistingToken());
            Assert.Equal(requests + 1, TokenRequests());
            Assert.Contains("\"access_token\": \"***\"", (string)Db.Scalar(Db.Logs, "select response from rec_api_requests where url = '/oauth/token' and httpstatus = 'OK' order by id desc limit 1"));
            // Neither the credentials nor the token are written to the request table or the log.
            string[] secrets = { "%" + token.access_token.ToLower() + "%", "%" + Uri.EscapeDataString(global.client_secret).ToLower() + "%", "%" + global.password + "%" };
            // Lowercasing both sides and collating as C makes the like comparison a plain
            // case-insensitive byte match; like any checks all three patterns, with the client
            // secret searched in its URL-escaped form.
            Assert.Equal(0L, (long)Db.Scalar(Db.Logs, "select (select count(*) from rec_logs where id > @p1 and lower(description) collate \"C\" like any(@p0)) "
                + "+ (select count(*) from rec_api_requests where id > @p2 and lower(body || response) collate \"C\" like any(@p0))", secrets, since[0], since[1]));
        }

        // A bank host that answers each request with a fresh token but, as a host may, leaves the
        // connection to the client to close; a response left open then keeps holding it.
        [Fact]
        public void ThreeTokenRequestsInARowAllSucceed()
        {
            // Port 0 lets the system choose a free loopback port, which is read back from
            // LocalEndpoint to build the URI.
            TcpListener host = new TcpListener(IPAddress.Loopback, 0);
            host.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    // host.Stop in the finally block makes AcceptTcpClient throw SocketException,
                    // which ends this background loop.
                    try { client = host.AcceptTcpClient(); } catch (SocketException) { return; }
                    StreamReader request = new StreamReader(client.GetStream());
                    // Reads the request line and headers up to the blank line; any request body is
                    // left unread.
                    while (!string.IsNullOrEmpty(request.ReadLine())) { }
                    string body = "{\"token_type\": \"Bearer\", \"access_token\": \"" + Guid.NewGuid() + "\", \"expires_in\": \"3600\", \"consented_on\": \"0\", "
                        + "\"refresh_token_expires_in\": \"7200\", \"scope\": \"\", \"refresh_Token\": \"" + Guid.NewGuid() + "\"}";
                    // Content-Length uses body.Length, which equals the byte count only because
                    // the body is ASCII; the accepted client is never closed or disposed on this
                    // side.
                    byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    client.GetStream().Write(response, 0, response.Length);
                }
            }) { IsBackground = true }.Start();
            string uri = global.talvirioBankApiURI;
            global.talvirioBankApiURI = "http://127.0.0.1:" + ((IPEndPoint)host.LocalEndpoint).Port + "/bank";
            try
            {
                // Each of three rounds clears the stored and cached tokens, so every round makes a
                // fresh HTTP request to the same host, and all three must return a token.
                for (int i = 0; i < 3; i++)
                {
                    Db.Scalar(Db.Main, "delete from rec_api_tokens");
                    global.APIToken = null;
                    Assert.NotNull(global.getExistingToken());
                }
            }
            finally
            {
                // Restores the real bank URI before the listener stops, so later token tests use
                // it.
                global.talvirioBankApiURI = uri;
                host.Stop();
            }
        }

        [Fact]
        public void RefusedTokenRequestLeavesItsErrorText()
        {
            Db.Scalar(Db.Main, "delete from rec_api_tokens");
            global.APIToken = null;
            string secret = global.client_secret;
            global.client_secret = "wrong-secret";
            try
            {
                // A rejected client secret makes getExistingToken return null rather than throw.
                Assert.Null(global.getExistingToken());
            }
            finally
            {
                global.client_secret = secret;
            }
            // The most recent token request row keeps the error body exactly as it was returned,
            // whereas a successful response has its token masked.
            Assert.Equal("{\"error\": \"invalid_client\"}", (string)Db.Scalar(Db.Logs, "select response from rec_api_requests where url = '/oauth/token' order by id desc limit 1"));
        }
    }
}
