/*
 * Sets up and runs the advertisement web API. Settings come from appsettings.json plus an optional
 * custom settings file that is reloaded on change, and option sections are bound by name. It
 * registers Serilog, the controllers, and singleton services for licensing, metadata, receiver
 * clients and the tag database. app.Run blocks until the host stops.
 */
using jalnodor.AdvertisementApi;
using jalnodor.AdvertisementApi.Data;
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.UpdateChecker;
using jalnodor.Core.Utilities;
using jalnodor.License;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

// Added last, so the settings that POST /Configuration writes there override appsettings.json.
Directory.CreateDirectory(Path.GetDirectoryName(ApplicationPaths.ApiCustomSettingsPath)!);
builder.Configuration.AddJsonFile(ApplicationPaths.ApiCustomSettingsPath, optional: true, reloadOnChange: true);

// Built after the custom settings file is added, so the configuration it reads includes that file.
Log.Logger = Logging.MakeDefaultLogger(builder.Configuration, "AdvertisementApi.log");
builder.Host.UseSerilog();

var services = builder.Services;
services.AddOptions<ApiConfiguration>().BindConfiguration("ApiConfiguration");
services.AddOptions<VersionCheckOptions>().BindConfiguration("VersionCheckOptions");
// Inserted at index 0, so TagValueFormatter is tried before the default input formatters.
services.AddControllers(options => options.InputFormatters.Insert(0, new TagsController.TagValueFormatter()));
services.AddSingleton<HttpClient>();

services.AddSingleton<FingerprintTools>();
// Resolves the interface to the same FingerprintTools singleton rather than creating a second one.
services.AddSingleton<IFingerprintTools>(provider => provider.GetRequiredService<FingerprintTools>());
services.AddSingleton<LicenseReader>();
services.AddSingleton<IMetadataStorage, MetadataStorageLite>();
services.AddSingleton<ReceiverClients>();
services.AddSingleton(_ => ApiDatabase.GetDatabase(Path.Combine(ApplicationPaths.ProgramData, "AdvertisementApi.lite")));
services.AddSingleton<ITagRepository, TagRepositoryLite>();

var app = builder.Build();
app.MapControllers();
app.Run();
