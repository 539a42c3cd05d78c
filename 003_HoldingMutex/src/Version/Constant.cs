namespace Version;

class Constant
{
    public const string VERSION_MAJOR = "3";
    public const string VERSION_MINOR = "20";
    public const string VERSION_PATCH = "1";
    public const string VERSION_BUILD = "22216";
    public const string COPYRIGHT_YEAR_STR = "2025";
}
