/*
 * Builds one decoy from a library entry and its three-part key, returning the new key together
 * with the new entry.
 */
using System;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public interface IDecoyStrategy
  {
    (Tuple<string, string, int>, LibraryEntry) CreateDecoy(Tuple<string, string, int> xKey, LibraryEntry xValue, Random2 rand,
      ValueDistribution dist, Modification[] fixedMods, bool isTims);
  }
}
