using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxlaNo.Logging;
using IxlaNo.Xml;

namespace Spicy.Standardization.StreetParsing
{
  public class StreetTokenFactory
  {
    /// <summary>
    /// Clean characters. Note that there *must* be consistency for the default clean string 
    /// and the clean chars. 
    /// </summary>
    public string[] CleanChars;

    /// <summary>
    /// CleanChars is derived from this string one character per entry, so both must stay in step.
    /// </summary>
    private static readonly string _cleanString;
    static StreetTokenFactory() 
    {
      _cleanString = ",.<>?;:'\"[]{}()!@#$%^&*- ";
    }

    public StreetTokenFactory(Stream mappingFile, Stream englishWordsFile)
    {
      try
      {
        CleanChars = new string[_cleanString.Length];
        AbbreviationsMap result;
        for (var i = 0; i < _cleanString.Length; i++ )
        {
          CleanChars[i] = _cleanString[i].ToString();
        }

        using (var reader = new StreamReader(mappingFile))
        {
          // A cast failure gives null, which is then turned into an exception rather than being
          // passed on.
          result = StringSerializer.XmlToObject(reader.ReadToEnd(), typeof (AbbreviationsMap)) as AbbreviationsMap;
          if(null == result)
          {
            throw new System.InvalidOperationException("Could not find any mappings");
          }
        }

        var englishWords = new HashSet<string>();
        using (var reader = new StreamReader(englishWordsFile))
        {
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            var trimmed = line.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                // Words are stored trimmed and with their case as given, and IsInDictionary
                // compares case-sensitively.
                englishWords.Add(trimmed);
            }
          }
        }

        // Replaces the static mappers shared by all StreetTokens, including tokens made by other
        // factories.
        StreetToken.InitializeMappers(result, englishWords);
      }
      catch(System.Exception e)
      {
        SystemLog.LogException(e);
        // Logs and rethrows with the original stack, so a failed load still stops construction.
        throw;
      }
    }

    /// <summary>
    /// Creates a token from a full street string. Note that this completes 
    /// the parse of the string; the function returns a list of StreetTokens, which 
    /// are usually a piece of the original string.
    /// </summary>
    public StreetTokenList CreateTokens(string fullStreetString)
    {
      // Insert the magic markers |'s
      var cleanBuilder = new StringBuilder(fullStreetString);
      foreach (var cleanChar in CleanChars)
      {
        // Each clean character becomes a "|" marker, e.g. "12-B Main St." becomes "12|B|Main|St|".
        cleanBuilder = cleanBuilder.Replace(cleanChar, "|");
      }
      fullStreetString = cleanBuilder.ToString();

      // Split it on them such markers
      string[] tokens = fullStreetString.Split(new[] { "|" }, System.StringSplitOptions.RemoveEmptyEntries);
      List<StreetToken> returnTokens = new List<StreetToken>();

      // Add all the tokens as StreetTokens
      foreach (string tokenString in tokens)
      {
        returnTokens.Add(CreateStreetToken(tokenString));
      }

      return new StreetTokenList(returnTokens);
    }

    /// <summary>
    /// Creates a token from a substring of the streetstring
    /// </summary>
    public StreetToken CreateStreetToken(string tokenString)
    {
      return new StreetToken(tokenString, this);
    }
  }
}
