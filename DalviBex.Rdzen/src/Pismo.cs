/*
 * Maps a font choice of family, bold and italic to a short resource name from "F1" to "F13" and
 * back, and gives base font names for "F4" to "F13". For the twelve combinations listed, Zasob and
 * ZZasobu undo each other.
 */
using System.Collections.Generic;

namespace DalviBex.Rdzen;
public readonly record struct Pismo(KrojPisma Kroj, bool Pogrubienie, bool Kursywa = false){
/// <summary>
/// There are entries only for "F4" to "F13", so a lookup for "F1" or "F2" finds nothing.
/// </summary>
public static readonly IReadOnlyDictionary<string, string> Dodatkowe=new Dictionary<string, string>{
["F4"]="Helvetica-Oblique",
["F5"]= "Helvetica-BoldOblique",
["F6"]="Times-Roman",
["F7"]="Times-Bold",
["F8"]="Times-Italic",
["F9"]= "Times-BoldItalic",
["F10"]="Courier",
["F11"]="Courier-Bold",
["F12"]="Courier-Oblique",
["F13"]="Courier-BoldOblique"};
/// <summary>
/// Any name not listed, including "F1", "F3" or null, gives plain Helvetica. For example, "F8"
/// gives Times in italic, not bold.
/// </summary>
public static Pismo ZZasobu(string f)=>f switch{
"F2"=>new(KrojPisma.Helvetica, true, false),
"F4"=>new(KrojPisma.Helvetica, false, true),
"F5"=>new(KrojPisma.Helvetica, true, true),
"F6"=>new(KrojPisma.Times, false, false),
"F7"=>new(KrojPisma.Times, true, false),
"F8"=>new(KrojPisma.Times, false, true),
"F9"=>new(KrojPisma.Times, true, true),
"F10"=>new(KrojPisma.Courier, false, false),
"F11"=>new(KrojPisma.Courier, true, false),
"F12"=>new(KrojPisma.Courier, false, true),
"F13"=>new(KrojPisma.Courier, true, true),
_=>new(KrojPisma.Helvetica, false, false),
};

public KrojPisma Kroj{get;init;}=Kroj;
public bool Pogrubienie{get;init;}=Pogrubienie;
public bool Kursywa{get;init;}=Kursywa;
/// <summary>
/// No combination yields "F3". A family value outside the three listed ones falls to "F13".
/// </summary>
public  string Zasob=>(Kroj,Pogrubienie,Kursywa)switch{
(KrojPisma.Helvetica,false,false)=>"F1",
(KrojPisma.Helvetica,true,false)=>"F2",
(KrojPisma.Helvetica,false,true)=>"F4",
(KrojPisma.Helvetica,true,true)=>"F5",
(KrojPisma.Times,false,false)=>"F6",
(KrojPisma.Times,true,false)=>"F7",
(KrojPisma.Times,false,true)=>"F8",
(KrojPisma.Times,true,true)=>"F9",
(KrojPisma.Courier,false,false)=>"F10",
(KrojPisma.Courier,true,false)=>"F11",
(KrojPisma.Courier,false,true)=>"F12",
(KrojPisma.Courier,true,true)=>"F13",
_=>"F13",
};
}
