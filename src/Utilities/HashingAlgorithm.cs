/*
 * Lists two hashing choices, Md5 and MatchManifest, numbered 0 and 1.
 */
namespace Saturn.Utilities{
    public enum HashingAlgorithm{
        Md5,
        MatchManifest
    }
}
