/*
 * Holds the remote blocklist locations as constants: a storage base path, a hosts-format ad list,
 * and a text file of retracted entries.
 */
namespace Guardian.Core;

public static class BlocklistSources
{
    public const string Base = "https://blocklists.example/storage/v1/object/public/blocklists";
    public const string AdListUrl = "https://blocklists.example/storage/v1/object/public/blocklists/ads/hosts";
    public const string RetractedUrl = "https://blocklists.example/storage/v1/object/public/blocklists/retracted.txt";
    public const int MaxRetracted = 500;
}
