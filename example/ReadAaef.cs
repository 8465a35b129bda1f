/*
 * Parses the file given as the first argument, prints keys, IV and content length, then prints the
 * content as hex.
 */
#:project ../src/Harpocrates.csproj
using System;
using Harpocrates;

AAEFParser parser = new AAEFParser(args[0]);
string Hex(byte[] bytes) => bytes == null ? "none" : Convert.ToHexString(bytes);
Console.WriteLine($"Session key: {Hex(parser.SessionKey)}");
Console.WriteLine($"Public key: {Hex(parser.PublicKey)}");
Console.WriteLine($"IV: {Hex(parser.IV)}");
Console.WriteLine($"Content length: {parser.ContentLength}");
byte[] content = new byte[parser.ContentLength];
// One Read call may return fewer bytes than asked, so only those are printed.
int read = parser.ContentStream.Read(content, 0, content.Length);
Console.WriteLine($"Content: {Convert.ToHexString(content, 0, read)}");
parser.Close();
