namespace SELRETOR.SFConverter
{
    /// <summary>
    /// What a package holds, as Converter.GetInputFileType reads it. The values are flags: doc.rb
    /// sets RubyOnly and a test_ entry sets RubyAndTestData, whose bits include RubyOnly's.
    /// </summary>
    public enum InputFileType
    {
        InputError = -1,
        InputRuby = 0,
        RubyOnly = 1,
        RubyAndTestData = 3
    }
}
