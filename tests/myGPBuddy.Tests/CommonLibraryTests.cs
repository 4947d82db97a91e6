/*
 * Exercises shared library types directly. HTTP repositories go through a small subclass and a
 * client that records requests instead of sending them. The interval checker is driven with
 * explicit timestamps. Event subscription, directory checks and version-based file lookup use a
 * per-test temporary folder, and a string extension masks text. The nested classes exist to reach
 * protected members of HttpRepositoryBase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using talnoVik.Common.Composition;
using talnoVik.Common.FileIO;
using talnoVik.Common.Http;
using talnoVik.Common.Http.Exceptions;
using talnoVik.Common.Logging;
using talnoVik.Common.Strings;
using talnoVik.Common.Timers;
using Xunit;

namespace myGPBuddy.Tests
{
    /// <summary>
    /// The rules of the shared libraries that the Widget Manager's jobs rest on.
    /// </summary>
    public class CommonLibraryTests : IDisposable
    {
        /// <summary>
        /// A single factory supplies the logger for every object built in these tests.
        /// </summary>
        private readonly IBuddyLoggerFactory _loggerFactory = new BuddyNLoggerFactory();
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task HttpRepositoryTurnsAFailedGetAndBadJsonIntoItsOwnExceptions()
        {
            using WidgetManager widgetManager = new();
            IApplicationInformationRepository repository = widgetManager.Resolve<IApplicationInformationRepository>();

            // The GET made by the container's repository must fail and surface as
            // AlnelixHttpGetException. Unparsable content must surface as
            // DeserializationException.
            await Assert.ThrowsAsync<AlnelixHttpGetException>(() => repository.GetLatestApplicationVersionInfo(ProductType.BuddyWidget));
            await Assert.ThrowsAsync<DeserializationException>(() => JsonReader.Read<object>(new StringContent("{ not json")));
        }

        [Fact]
        public async Task HttpRepositoryEscapesEachQueryValueAndSendsBodiesAsJson()
        {
            RecordingClient client = new();
            // The client factory is the recorder itself, so no request leaves the process.
            Repository repository = new(client, _loggerFactory.GetLoggerFor<Repository>());

            await repository.Get("v1/installers", new Dictionary<string, string> { { "name", "a&b=c d" }, { "type", "BW" } });
            await repository.Post(new { id = 1 });
            await repository.Put(new { id = 1 });

            // Every key and value is escaped, and pairs are joined with & after ?. So "a&b=c d"
            // becomes a%26b%3Dc%20d. Indexes 1 and 2 are the POST and PUT, because the GET records
            // null content at index 0.
            Assert.Equal("v1/installers?name=a%26b%3Dc%20d&type=BW", client.RequestUris[0]);
            Assert.Equal("application/json", client.Contents[1].Headers.ContentType.MediaType);
            Assert.Equal("application/json", client.Contents[2].Headers.ContentType.MediaType);
        }

        [Fact]
        public async Task IntervalCheckerActsOnlyWhenItsIntervalIsDue()
        {
            int actions = 0;
            // The action counts its calls, so the asserts show exactly when the checker acted.
            IIntervalChecker checker = new IntervalCheckerFactory(_loggerFactory).Get(10, () => Task.FromResult(++actions));
            DateTime start = new(2026, 1, 1, 12, 0, 0);

            // The first call acts at once. At +9 seconds the 10-second interval is not due. At +10
            // it acts again, and at +15 it does not, which shows the interval runs from the last
            // action.
            await checker.ActIfDueAsync(start);
            await checker.ActIfDueAsync(start.AddSeconds(9));
            Assert.Equal(1, actions);

            await checker.ActIfDueAsync(start.AddSeconds(10));
            await checker.ActIfDueAsync(start.AddSeconds(15));
            Assert.Equal(2, actions);
        }

        [Fact]
        public void EventAggregatorStopsDeliveringAfterUnsubscribe()
        {
            EventAggregator events = new(_loggerFactory);
            object subscriber = new();
            int received = 0;
            events.Subscribe<TestEvent>(subscriber, _ => received++);

            events.Publish(new TestEvent());
            // After unsubscribing, the second publish reaches no handler, so the count stays at 1.
            events.Unsubscribe<TestEvent>(subscriber);
            events.Publish(new TestEvent());

            Assert.Equal(1, received);
        }

        [Fact]
        public void FileSystemRepositoryCreatesAMissingDirectoryOnlyWhenAsked()
        {
            FileSystemRepository repository = new(_loggerFactory);
            string missing = Path.Combine(_folder, "Installers");

            // With no action given, a missing directory is reported as a failure and is not
            // created.
            Assert.False(repository.CheckDirectoryPath(missing).Succeeded);
            Assert.False(Directory.Exists(missing));

            CheckDirectoryPathResponse created = repository.CheckDirectoryPath(missing, CheckDirectoryAction.CreateIfAbsent);
            Assert.True(created.Succeeded && created.DirectoryPathWasCreated && created.DirectoryPathIsAccessible);
            Assert.True(Directory.Exists(missing));
        }

        [Fact]
        public void FindFileLocationPicksTheFileOfTheAskedVersion()
        {
            // Both copies are named app.dll but come from different assemblies, so their file
            // versions differ. The asserts check this first.
            string older = CopyAs("NLog.dll", "a");
            string wanted = CopyAs("Newtonsoft.Json.dll", "b");
            string version = FileVersionInfo.GetVersionInfo(wanted).FileVersion;
            FileSystemRepository repository = new(_loggerFactory);

            Assert.NotEqual(version, FileVersionInfo.GetVersionInfo(older).FileVersion);
            // The missing search path is skipped. The match is found in a subfolder of the next
            // path, chosen by version rather than by file name.
            Assert.Equal(wanted, repository.FindFileLocation("app.dll", version, new[] { Path.Combine(_folder, "missing"), _folder }));
            // A version no file has yields string.Empty, not null.
            Assert.Equal(string.Empty, repository.FindFileLocation("app.dll", "0.0.0.1", new[] { _folder }));
        }

        [Fact]
        public void ObfuscateRevealsOnlyTheLastCharacters()
        {
            // Only the last count characters stay readable. "api-x-key" with 4 keeps "-key" and
            // masks the first 5. A string no longer than the count is returned whole, and null
            // stays null.
            Assert.Equal("*****-key", "api-x-key".Obfuscate(4));
            Assert.Equal("key", "key".Obfuscate(3));
            Assert.Null(((string)null).Obfuscate(3));
        }

        private string CopyAs(string assemblyFile, string subFolder)
        {
            // Each copy gets its own subfolder, so both files can share the name app.dll.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, subFolder)).FullName, "app.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyFile), path);
            return path;
        }

        private sealed class TestEvent : PubSubEvent
        {
            public TestEvent() : base(null)
            {
            }
        }

        private sealed class Repository : HttpRepositoryBase
        {
            /// <summary>
            /// The first base argument is null. RecordingClient.Get ignores the host configuration
            /// it is passed.
            /// </summary>
            internal Repository(IHttpClientFactory clientFactory, IBuddyLogger logger) : base(null, clientFactory, logger)
            {
            }

            /// <summary>
            /// These wrappers open the protected GetAsync, PostAsync and PutAsync to the test.
            /// </summary>
            internal Task<HttpContent> Get(string endPoint, Dictionary<string, string> queryParams) => GetAsync(endPoint, queryParams);

            internal Task<HttpContent> Post(object body) => PostAsync("v1/items", body);

            internal Task<HttpContent> Put(object body) => PutAsync("v1/items", body);
        }

        /// <summary>
        /// Records what the repository asks its HTTP client for, and answers 200.
        /// </summary>
        private sealed class RecordingClient : IHttpClientFactory, IHttpClientProvider
        {
            internal List<string> RequestUris { get; } = new();

            internal List<HttpContent> Contents { get; } = new();

            public Uri BaseAddress => new("http://localhost:5080/");

            /// <summary>
            /// Returns the recorder itself for any host configuration, including null.
            /// </summary>
            public IHttpClientProvider Get(IHostConfiguration hostConfig) => this;

            public Task<HttpResponseMessage> GetAsync(string requestUri) => Record(requestUri, null);

            public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content) => Record(requestUri, content);

            public Task<HttpResponseMessage> PutAsync(string requestUrl, HttpContent content) => Record(requestUrl, content);

            /// <summary>
            /// GET records null content, so Contents stays index-aligned with RequestUris. Every
            /// request answers 200 OK.
            /// </summary>
            private Task<HttpResponseMessage> Record(string requestUri, HttpContent content)
            {
                RequestUris.Add(requestUri);
                Contents.Add(content);
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
            }
        }

        private sealed class JsonReader : HttpRepositoryBase
        {
            /// <summary>
            /// This constructor is never called. The class exists only so Read can reach the
            /// protected static GetDataFromContentAsync.
            /// </summary>
            private JsonReader() : base(null, null, null)
            {
            }

            internal static Task<T> Read<T>(HttpContent content) => GetDataFromContentAsync<T>(content);
        }
    }
}
