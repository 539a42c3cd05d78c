namespace Lanlalor.Cdm.Ui;

/// <summary>
/// Data store provider
/// </summary>
public enum DataStore
{
    [global::Google.Protobuf.Reflection.OriginalName("REGISTRY")]
    Registry = 0,
    [global::Google.Protobuf.Reflection.OriginalName("DATABASE")]
    Database = 1,
}
