/*
 * Each record pairs a file with its folder or collection item, or names a user's file.
 */
using Gardanor.Api;

namespace Gardanor.Local;

public sealed record FoundFile(LocalFolder Folder, CollectionFile File);

public sealed record FoundAdded(CollectionItem Item, CollectionFile File);

public sealed record YourFile(string Where, string Name, long? Size, string Resolution);
