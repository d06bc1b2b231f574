/*
 * Settings are found by their exact character range and new text is spliced in there. JSON and
 * JSON5 are parsed by Reader into a tree of offset-bearing nodes, addressed by a JSON Pointer.
 * TOML, properties and colon-separated options are split into per-line spans, addressed by a plain
 * key. Get and Edit choose between the two paths by the format string. Duplicate keys and
 * unsupported syntax throw FormatException rather than guessing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace ObdeDex.Graphics {
public static class ConfigText {
 /// <summary>
 /// Shared serializer that decodes double-quoted strings and writes new keys, so escapes follow
 /// JSON rules.
 /// </summary>
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=4194304,RecursionLimit=100};
 /// <summary>
 /// Start/End bound only the value text, while LineStart/LineEnd cover the whole line including its
 /// newline, so a value can be replaced or the line deleted.
 /// </summary>
 sealed class Span { public int Start,End,LineStart,LineEnd; public string Key; }
 /// <summary>
 /// Children is null for scalars, and KeyStart points at the key (or the value inside arrays),
 /// marking where removal begins.
 /// </summary>
 sealed class Node { public int Start,End,KeyStart; public List<Node> Children; public string Key; }
 /// <summary>
 /// Recursive-descent parser that records offsets instead of building values; relaxed enables JSON5
 /// comments, single quotes, bare keys, trailing commas and extra number forms.
 /// </summary>
 sealed class Reader {
  readonly string text; readonly bool relaxed; int pos;
  public Reader(string text,bool relaxed){this.text=text;this.relaxed=relaxed;}
  /// <summary>
  /// An unclosed block comment throws; a line comment stops at the newline, which the next pass
  /// then skips.
  /// </summary>
  void White(){while(pos<text.Length){if(char.IsWhiteSpace(text[pos]))pos++;else if(relaxed&&pos+1<text.Length&&text[pos]=='/'&&text[pos+1]=='/'){while(pos<text.Length&&text[pos]!='\n')pos++;}else if(relaxed&&pos+1<text.Length&&text[pos]=='/'&&text[pos+1]=='*'){int e=text.IndexOf("*/",pos+2,StringComparison.Ordinal);if(e<0)throw new FormatException("JSON5 yorumu kapanmamis.");pos=e+2;}else break;}}
  /// <summary>
  /// A backslash skips the following character, so an escaped quote does not end the string. A raw
  /// line break inside a string throws.
  /// </summary>
  string Quoted(){int s=pos;char q=text[pos++];while(pos<text.Length){char c=text[pos++];if(c==q){string raw=text.Substring(s,pos-s);return q=='"'?Json.Deserialize<string>(raw):Unquote(raw);}if(c=='\\'){if(pos>=text.Length)break;pos++;}else if(c=='\r'||c=='\n')throw new FormatException("JSON dizgesi bozuk.");}throw new FormatException("JSON dizgesi kapanmamis.");}
  /// <summary>
  /// The depth cap throws on deeply nested input before recursion grows further.
  /// </summary>
  Node Value(int depth){if(depth>80)throw new FormatException("Config cok derin.");White();if(pos>=text.Length)throw new FormatException("JSON degeri eksik.");var n=new Node{Start=pos};char c=text[pos];
   // Objects and arrays share one loop; only objects track keys, and a repeated key throws so a
   // path always resolves to one node.
   if(c=='{'||c=='['){bool obj=c=='{';char close=obj?'}':']';pos++;n.Children=new List<Node>();var keys=new HashSet<string>(StringComparer.Ordinal);White();if(pos<text.Length&&text[pos]==close){pos++;n.End=pos;return n;}
    do{White();int k=pos;string key=null;if(obj){if(pos<text.Length&&(text[pos]=='"'|| (relaxed&&text[pos]=='\'')))key=Quoted();else if(relaxed){int s=pos;while(pos<text.Length&&(char.IsLetterOrDigit(text[pos])||text[pos]=='_'||text[pos]=='$'))pos++;if(s==pos)throw new FormatException("JSON5 anahtari gecersiz.");key=text.Substring(s,pos-s);}else throw new FormatException("JSON anahtari gecersiz.");if(!keys.Add(key))throw new FormatException("JSON'da yinelenen anahtar: "+key);White();if(pos>=text.Length||text[pos++]!=':')throw new FormatException("JSON iki nokta eksik.");}
      var ch=Value(depth+1);ch.Key=key;ch.KeyStart=k;n.Children.Add(ch);White();if(pos>=text.Length)throw new FormatException("JSON kapanmamis.");if(text[pos]==close){pos++;break;}if(text[pos++]!=',')throw new FormatException("JSON virgul eksik.");White();
      // A comma directly before the closing bracket is accepted only in relaxed mode.
      if(pos<text.Length&&text[pos]==close){if(!relaxed)throw new FormatException("JSON sonunda fazla virgul.");pos++;break;}
    }while(true);n.End=pos;return n;}
   // A bare token runs until whitespace, a separator or, when relaxed, a slash that may start a
   // comment. "01" fails the strict pattern but passes the relaxed one, as do "0x1F" and ".5".
   if(c=='"'||(relaxed&&c=='\'')){Quoted();}else{int s=pos;while(pos<text.Length&&!char.IsWhiteSpace(text[pos])&&",]}".IndexOf(text[pos])<0&&(!relaxed||text[pos]!='/'))pos++;string raw=text.Substring(s,pos-s);if(!Regex.IsMatch(raw,@"^(true|false|null|-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?)$")&&!(relaxed&&Regex.IsMatch(raw,@"^([+-]?(Infinity|NaN|0[xX][0-9a-fA-F]+)|[+-]?([0-9]+\.?[0-9]*|\.[0-9]+)([eE][+-]?[0-9]+)?)$")))throw new FormatException("JSON sayisal/sabit degeri gecersiz.");}
   n.End=pos;return n;}
  /// <summary>
  /// The whole text must be consumed and the root must be an object, so trailing text or a
  /// top-level array throws.
  /// </summary>
  public Node Read(){var n=Value(0);White();if(pos!=text.Length||text[n.Start]!='{')throw new FormatException("Config JSON nesnesi olmali.");return n;}
 }
 /// <summary>
 /// Single-quoted text only has \' and \\ unescaped; any other input is returned unchanged.
 /// </summary>
 static string Unquote(string raw){if(raw.Length<2)return raw;if(raw[0]=='"')return Json.Deserialize<string>(raw);if(raw[0]=='\'')return raw.Substring(1,raw.Length-2).Replace("\\'","'").Replace("\\\\","\\");return raw;}
 static string Replace(string text,int start,int end,string value){return text.Substring(0,start)+value+text.Substring(end);}
 static string Eol(string text){return text.Contains("\r\n")?"\r\n":"\n";}
 /// <summary>
 /// "/video/fov" gives ["video","fov"]. "~1" is replaced before "~0", so "~01" becomes "~1" and not
 /// "/".
 /// </summary>
 static string[] Pointer(string path){if(!path.StartsWith("/",StringComparison.Ordinal))throw new FormatException("JSON pointer gecersiz.");return path.Substring(1).Split('/').Select(s=>s.Replace("~1","/").Replace("~0","~")).ToArray();}
 /// <summary>
 /// Returns null when a key is missing; inside an array it finds nothing, because array children
 /// have no key.
 /// </summary>
 static Node Find(Node root,string[] keys){var n=root;foreach(var key in keys){if(n.Children==null)throw new FormatException("Config ara alani nesne degil.");n=n.Children.SingleOrDefault(c=>c.Key==key);if(n==null)return null;}return n;}
 /// <summary>
 /// A missing key with a value wraps the raw value in objects for the remaining path, so for
 /// "/a/b/c" with only "a" present, "b": {"c": raw} goes before a's closing brace. A comma is added
 /// after the last member if none follows it. A missing key without a value returns the text
 /// unchanged.
 /// </summary>
 static string JsonEdit(string text,string path,Setting value,bool relaxed){var keys=Pointer(path);var parser=new Reader(text,relaxed);var root=parser.Read();var n=root;for(int i=0;i<keys.Length;i++){if(n.Children==null||text[n.Start]!='{')throw new FormatException("Config ara alani nesne degil.");var child=n.Children.SingleOrDefault(c=>c.Key==keys[i]);if(child==null){if(!value.Exists)return text;var raw=value.Raw;for(int k=keys.Length-1;k>i;k--)raw="{"+Json.Serialize(keys[k])+": "+raw+"}";if(n.Children.Count>0){int after=n.Children[n.Children.Count-1].End;var between=text.Substring(after,n.End-1-after);if(!Regex.IsMatch(between,@"^\s*,")){text=text.Insert(after,",");n.End++;}}return text.Insert(n.End-1,Eol(text)+Json.Serialize(keys[i])+": "+raw+Eol(text));}
 // Removing a member that is not last cuts from its key to the next key, taking its comma.
 // Removing the last member cuts from the previous value's end, taking the comma before it.
 if(i<keys.Length-1){n=child;continue;}if(value.Exists){if(child.Children!=null)throw new FormatException("Degistirilecek config degeri basit olmali.");return Replace(text,child.Start,child.End,value.Raw);}int idx=n.Children.IndexOf(child);if(idx<n.Children.Count-1)return Replace(text,child.KeyStart,n.Children[idx+1].KeyStart,"");if(idx>0)return Replace(text,n.Children[idx-1].End,child.End,"");
 // A sole member is removed along with any trailing comma that follows it.
 string trailing=text.Substring(child.End,n.End-child.End-1);int comma=trailing.IndexOf(',');return Replace(text,child.KeyStart,comma<0?child.End:child.End+comma+1,"");}
 return text;}
 static string PropertyKey(string key){return Regex.Replace(key,@"\\(u[0-9a-fA-F]{4}|.)",m=>m.Groups[1].Value.StartsWith("u",StringComparison.Ordinal)?((char)int.Parse(m.Groups[1].Value.Substring(1),NumberStyles.HexNumber)).ToString():(m.Groups[1].Value=="t"?"\t":(m.Groups[1].Value=="n"?"\n":(m.Groups[1].Value=="r"?"\r":m.Groups[1].Value))));} 
 /// <summary>
 /// Properties keys end at unescaped whitespace, ":" or "=", and lines starting with # or ! are
 /// skipped. Other formats take everything before the first colon as the key. An odd count of
 /// trailing backslashes marks a continuation line and throws.
 /// </summary>
 static List<Span> Lines(string text,bool properties){var result=new List<Span>();int pos=0;while(pos<text.Length){int start=pos,nl=text.IndexOf('\n',pos),end=nl<0?text.Length:nl;var line=text.Substring(start,end-start).TrimEnd('\r');pos=nl<0?text.Length:nl+1;if(string.IsNullOrWhiteSpace(line)||(properties&&"#!".Contains(line.TrimStart()[0])))continue;var m=properties?Regex.Match(line,@"^\s*((?:\\.|[^\s:=\\])+)(?:\s*[:=]\s*|\s+)(.*)$"):Regex.Match(line,@"^([^:]+):(.*)$");if(!m.Success)continue;string raw=m.Groups[1].Value;string key=properties?PropertyKey(raw):raw;int slashes=line.Length-line.TrimEnd('\\').Length;if(properties&&slashes%2!=0)throw new FormatException("Cok satirli properties desteklenmiyor; dosya korunuyor.");result.Add(new Span{Key=key,Start=start+m.Groups[2].Index,End=start+line.Length,LineStart=start,LineEnd=pos});}
 // Duplicates throw because an edit could not choose which line to change.
 if(result.GroupBy(s=>s.Key).Any(g=>g.Count()>1))throw new FormatException("Config'te yinelenen anahtar var.");return result;}
 /// <summary>
 /// Tracks quotes, including triple-quoted strings, and bracket depth, so arrays and inline tables
 /// may span lines. A "#" or a newline ends the value only at depth zero.
 /// </summary>
 static int TomlEnd(string text,int pos){int nest=0;char q='\0';bool multi=false;for(int i=pos;i<text.Length;i++){char c=text[i];if(q!='\0'){if(q=='"'&&c=='\\')i++;else if(c==q){if(!multi)q='\0';else if(i+2<text.Length&&text[i+1]==q&&text[i+2]==q){q='\0';i+=2;}}continue;}if(c=='"'||c=='\''){q=c;multi=i+2<text.Length&&text[i+1]==c&&text[i+2]==c;if(multi)i+=2;continue;}if(c=='['||c=='{')nest++;else if(c==']'||c=='}'){if(--nest<0)throw new FormatException("TOML degeri bozuk.");}else if(c=='#'){if(nest==0)return i;int nl=text.IndexOf('\n',i);if(nl<0)break;i=nl;continue;}else if(c=='\n'&&nest==0)return i;}
  if(q!='\0'||nest!=0)throw new FormatException("TOML dizgesi veya dizisi kapanmamis.");return text.Length;}
 /// <summary>
 /// Keys are stored as "table.key". A quoted key made only of bare-key characters is unquoted; any
 /// other quoted key gets a NUL prefix, keeping it apart from bare keys. Scanning resumes after the
 /// value's last line, so multi-line values are not read again.
 /// </summary>
 static List<Span> Toml(string text){var result=new List<Span>();var tables=new HashSet<string>(StringComparer.Ordinal);int pos=0;string table="";while(pos<text.Length){int start=pos,nl=text.IndexOf('\n',pos),end=nl<0?text.Length:nl;var line=text.Substring(start,end-start).TrimEnd('\r');pos=nl<0?text.Length:nl+1;if(string.IsNullOrWhiteSpace(line)||line.TrimStart().StartsWith("#",StringComparison.Ordinal))continue;if(line.TrimStart().StartsWith("[",StringComparison.Ordinal)){var hm=Regex.Match(line,@"^\s*\[([A-Za-z0-9_.-]+)\]\s*(#.*)?$");if(!hm.Success)throw new FormatException("Bu TOML tablo bicimi desteklenmiyor; dosya korunuyor.");table=hm.Groups[1].Value;if(!tables.Add(table))throw new FormatException("TOML tablosu yineleniyor.");continue;}var m=Regex.Match(line,@"^\s*([A-Za-z0-9_.-]+|""(?:\\.|[^""\\])*""|'[^']*')\s*=\s*(.*)$");if(!m.Success)throw new FormatException("Bu TOML anahtar bicimi desteklenmiyor; dosya korunuyor.");int vs=start+m.Groups[2].Index,ve=TomlEnd(text,vs);while(ve>vs&&char.IsWhiteSpace(text[ve-1]))ve--;if(ve==vs)throw new FormatException("TOML degeri eksik.");int nlAfter=text.IndexOf('\n',Math.Max(vs,ve));nlAfter=nlAfter<0?text.Length:nlAfter+1;pos=nlAfter;var key=m.Groups[1].Value;if(key.StartsWith("\"",StringComparison.Ordinal)||key.StartsWith("'",StringComparison.Ordinal)){string unq=Unquote(key);key=Regex.IsMatch(unq,"^[A-Za-z0-9_-]+$")?unq:"\0"+key;}result.Add(new Span{Key=table.Length==0?key:table+"."+key,Start=vs,End=ve,LineStart=start,LineEnd=nlAfter});}
 if(result.GroupBy(s=>s.Key).Any(g=>g.Count()>1))throw new FormatException("TOML anahtari yineleniyor.");return result;}
 /// <summary>
 /// An existing key has its value replaced, or with no value its whole line removed.
 /// </summary>
 static string FlatEdit(string text,string format,string key,Setting value){bool toml=format=="toml";var spans=toml?Toml(text):Lines(text,format=="java-properties");var s=spans.SingleOrDefault(x=>x.Key==key);if(s!=null)return value.Exists?Replace(text,s.Start,s.End,value.Raw):Replace(text,s.LineStart,s.LineEnd,"");if(!value.Exists)return text;
 // A new root TOML key is prepended, so it stays above every table header. "video.fov" goes right
 // after an existing "[video]" header, or else a new table is appended. The other formats append
 // the line, using ":" for minecraft-options and "=" otherwise.
 string eol=Eol(text);string sep=text.Length==0||text.EndsWith("\n",StringComparison.Ordinal)?"":eol;if(!toml)return text+sep+key+(format=="minecraft-options"?":":"=")+value.Raw+eol;{int dot=key.LastIndexOf('.');string table=dot<0?"":key.Substring(0,dot),leaf=dot<0?key:key.Substring(dot+1);string add=leaf+" = "+value.Raw+eol;if(table.Length==0)return add+text;var hm=Regex.Match(text,@"(?m)^\s*\["+Regex.Escape(table)+@"\][^\n]*(?:\n|$)");if(hm.Success)return text.Insert(hm.Index+hm.Length,(hm.Value.EndsWith("\n",StringComparison.Ordinal)?"":eol)+add);return text+sep+eol+"["+table+"]"+eol+add;}}
 /// <summary>
 /// Returns the raw text, quotes included; an absent key gives an empty Setting, and an object or
 /// array throws.
 /// </summary>
 public static Setting Get(string text,string format,string key){if(format=="json"||format=="json5"){var r=new Reader(text,format=="json5").Read();var n=Find(r,Pointer(key));if(n==null)return new Setting();if(n.Children!=null)throw new FormatException("Grafik ayari basit deger olmali.");return new Setting(text.Substring(n.Start,n.End-n.Start));}
  var span=(format=="toml"?Toml(text):Lines(text,format=="java-properties")).SingleOrDefault(x=>x.Key==key);return span==null?new Setting():new Setting(text.Substring(span.Start,span.End-span.Start));}
 /// <summary>
 /// JSON and TOML results are parsed again, so a splice that breaks the file throws instead of
 /// returning.
 /// </summary>
 public static string Edit(string text,string format,string key,Setting value){string r=format=="json"||format=="json5"?JsonEdit(text,key,value,format=="json5"):FlatEdit(text,format,key,value);if(format=="json"||format=="json5")new Reader(r,format=="json5").Read();else if(format=="toml")Toml(r);return r;}
 /// <summary>
 /// Two absent settings are equal. "1", "1.0" and "1e0" match as invariant doubles. Two quoted
 /// values match after unquoting, so "a" in double quotes equals 'a', but a quoted value never
 /// equals an unquoted one.
 /// </summary>
 public static bool Equal(Setting a,Setting b){if(a.Exists!=b.Exists)return false;if(!a.Exists)return true;var x=a.Raw.Trim();var y=b.Raw.Trim();double dx,dy;
  if(x==y)return true;if(double.TryParse(x,NumberStyles.Float,CultureInfo.InvariantCulture,out dx)&&double.TryParse(y,NumberStyles.Float,CultureInfo.InvariantCulture,out dy))return dx==dy;try{if(x.StartsWith("\"")||x.StartsWith("'")){if(y.StartsWith("\"")||y.StartsWith("'"))return Unquote(x)==Unquote(y);}}catch{}return false;}
}
}
