// The stand-in lets the plug-in reach the members it looks up by reflection as non-public.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PainMod")]
