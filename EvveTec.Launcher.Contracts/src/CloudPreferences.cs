/*
 * Two sealed positional records each pair a CloudPreferences value with a revision number, one
 * returned and one sent.
 */
namespace EvveTec.Launcher.Contracts;
public sealed record CloudPreferencesResponse(int SchemaVersion, long Revision, CloudPreferences Preferences, long UpdatedAt);
public sealed record UpdateCloudPreferencesRequest(CloudPreferences Preferences, long ExpectedRevision);
