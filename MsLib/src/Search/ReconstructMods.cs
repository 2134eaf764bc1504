/*
 * Rebuilds the full ModifiedPeptide behind a DatabaseModifiedPeptidePair by enumerating
 * modification combinations on the database peptide until one matches the stored mass and,
 * optionally, the stored modification hash. GetModPep makes one pass with the configured variable
 * mods and, if enabled, a second pass with the extended set. Each pass in GetModifiedPeptide
 * checks the bare peptide, then the label variants, then searches the variable mods depth-first
 * through CheckVarMods. ApplyVariableModification expands a candidate for a single mod, and
 * CheckList picks the first candidate within AndromedaScore.massMatchTol.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Param;
using MsLib;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using BaseLibS.Num;

namespace MsLib.Search{
  /// <summary>
  /// Methods with static members to reconstruct modifications of DatabaseModifiedPeptidePair.
  /// </summary>
  public static class ReconstructMods{
    /// <summary>
    /// Returns the first match found; the second pass runs only when hasAddVmods is set and reuses
    /// the same label mods with allVmods and allDependentMods. If no pass matches, an exception is
    /// thrown instead of returning null.
    /// </summary>
    public static ModifiedPeptide GetModPep(DatabaseModifiedPeptidePair dmp, bool useModHash, Modification[] varMods,
      Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, 
      double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, DatabasePeptide p){
      var mp = GetModifiedPeptide(p, dmp, useModHash, varMods, labelMods, hasDependentMods, dependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
      if(mp != null) return mp;
      if(hasAddVmods){
        mp = GetModifiedPeptide(p, dmp, useModHash, allVmods, labelMods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        if(mp != null) return mp;
      }
      // Reached only when every try fails.
      throw new Exception("Modification reconstruction did not prove to be successful from a given ModifiedPeptide and the sequence it was pointing to.");
    }

    private static ModifiedPeptide GetModifiedPeptide(DatabasePeptide p, DatabaseModifiedPeptidePair dmp, bool useModHash, IList<Modification> varMods, 
      Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, 
      Modification fixedCtermMod){       
      // The unmodified peptide is tested first, so a pair needing no modification returns without
      // any expansion.
      var list = new ModifiedPeptide[]{new ModifiedPeptide(p)};
      var mp = CheckList(list, dmp, useModHash);
      if(mp != null) return mp;

      // AndromedaScore.ApplyLabelModifications cannot be called with labelMods being null or empty
      // check with label modifications first
      if(labelMods != null && labelMods.Length != 0){
        // The list is replaced by the label variants, so the variable-mod search below starts from
        // those; without label mods it starts from the bare peptide alone.
        list = AndromedaScore.ApplyLabelModifications(list, labelMods, hasDependentMods, dependentMods, p);
        var mp2 = CheckList(list, dmp, useModHash);
        if(mp2 != null) return mp2;
      }

      // Each starting candidate gets its own full depth-first search, and the first hit ends
      // everything.
      foreach(var mp1 in list){
        var mpx = CheckVarMods(p, dmp, useModHash, mp1, varMods, 0, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        if(mpx != null) return mpx;
      }

      return null;
    }

    private static ModifiedPeptide CheckVarMods(DatabasePeptide p, DatabaseModifiedPeptidePair dmp, 
      bool useModHash, ModifiedPeptide mp, IList<Modification> varMods, int depth, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod){
      // Also covers an empty varMods list, where depth 0 is already out of range.
      if(depth < 0 || depth >= varMods.Count) return null;

      // The returned array begins with mp itself, so passing every candidate on lets each later
      // mod combine with any subset of earlier ones; with mods A and B, depth 1 applies B to both
      // mp and every A variant.
      var list = ApplyVariableModification(p, mp, varMods[depth], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
      var mp2 = CheckList(list, dmp, useModHash);
      if(mp2 != null) return mp2;
      // The last mod has no successor to recurse into.
      if(depth == varMods.Count - 1) return null;

      foreach(var mp1 in list){
        var mpx = CheckVarMods(p, dmp, useModHash, mp1, varMods, depth + 1, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod);
        if(mpx != null) return mpx;
      }

      return null;
    }

    private static ModifiedPeptide CheckList(IEnumerable<ModifiedPeptide> mps, DatabaseModifiedPeptidePair dmp, bool useModHash){
      foreach(var mp1 in mps){
        // A candidate matches when its mass is within the shared tolerance and, if useModHash is
        // set, its modification hash equals the stored one; enumeration order decides among
        // several matches.
        if(Math.Abs(mp1.mass - dmp.mass) < AndromedaScore.massMatchTol && (!useModHash || mp1.modifications.GetHashCode() == dmp.modHash)){
          return mp1;
        }
      }
      return null;
    }

    private static ModifiedPeptide[] ApplyVariableModification(DatabasePeptide p, ModifiedPeptide peptide, Modification mod, 
      double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod){
      string peptideSequence = p.Sequence;
      bool isProteinNterm = p.IsProteinNterm;
      bool isProteinCterm = p.IsProteinCterm;
      var pos = mod.Position;
      // Seeding with the input keeps the variant without this mod among the results.
      var ret = new List<ModifiedPeptide>(){ peptide };
            
      // apply the internal modifications
      if(mod.IsInternal){
        // For a mod that creates a new terminus, deltaMass picks up the fixed terminal mod, or
        // else an existing terminal mod that is not a standard variable mod; ushort.MaxValue marks
        // an empty slot.
        double deltaMass = 0;
        // add the fixed terminal modification if present
        switch(mod.NewTerminusType){
          case NewTerminusType.Nterm:
            if(fixedNtermMod != null){
              deltaMass = fixedNtermMod.DeltaMass;
            }else{
              ushort terminalMod = peptide.modifications.NTermModification;
              if(terminalMod != ushort.MaxValue){
                var terminalModification = Tables.ModificationList[terminalMod];
                if(!Modification.IsStandardVarMod(terminalModification.ModificationType))
                  deltaMass = terminalModification.DeltaMass;
              }
            }
            break;
          case NewTerminusType.Cterm:
            if(fixedCtermMod != null){
              deltaMass = fixedCtermMod.DeltaMass;
            }else{
              ushort terminalMod = peptide.modifications.CTermModification;
              if(terminalMod != ushort.MaxValue){
                var terminalModification = Tables.ModificationList[terminalMod];
                if(!Modification.IsStandardVarMod(terminalModification.ModificationType))
                  deltaMass = terminalModification.DeltaMass;
              }
            }
            break;
          default:
            break;
        }
        for(int i_aa = 0; i_aa < mod.AaCount; i_aa++){
          var aa = mod.GetAaAt(i_aa);
          double aaMass = 0;
          // A fixed mass on this residue is subtracted because the variable mod takes its place;
          // Array.BinarySearch needs fixedMassesAas sorted.
          if(!mod.IsIsotopicMod){
            int ix = Array.BinarySearch(fixedMassesAas, aa);
            if(ix >= 0) aaMass = fixedMasses[ix];
          }

          var newPeps = new List<ModifiedPeptide>();
          foreach(var peptide1 in ret){
            var list = new List<int>();
            // Collects unmodified positions holding this residue, skipping the first or last
            // position when the mod's position rule excludes it.
            for(int i = 0; i < peptideSequence.Length; i++){  
              if((pos == ModificationPosition.NotNterm 
                  || pos == ModificationPosition.NotTerm) && i == 0) continue;
              if((pos == ModificationPosition.NotCterm
                  || pos == ModificationPosition.NotTerm) && i == peptideSequence.Length - 1) break;
              if(peptideSequence[i] == aa && peptide1.modifications.GetModificationAt(i) == ushort.MaxValue)
                list.Add(i);
            }
            // Only prefixes of the site list are used, not every subset: with three sites,
            // DeltaMass 16 and no other terms, variants gain 16, 32 and 48 on the first one, two
            // and three sites.
            for(int j = 1; j <= list.Count; j++){
              var peptide1Copy = peptide1.Copy();
              peptide1Copy.mass += (mod.DeltaMass + deltaMass - aaMass) * j;
              for(int i = 0; i < j; i++)
                peptide1Copy.modifications.SetModificationAt(list[i], mod.Index);
              newPeps.Add(peptide1Copy);
            }
          }
          // Appended after the loop so the next residue of this mod also expands these new
          // variants.
          foreach(var peptide1 in newPeps){
            ret.Add(peptide1);
          }
        }
      }

      // apply N-term
      if(pos == ModificationPosition.AnyNterm || (pos == ModificationPosition.ProteinNterm && isProteinNterm)){
        var ret1 = new List<ModifiedPeptide>();
        foreach(var peptide1 in ret){
          if(peptide1.modifications.NTermModification == ushort.MaxValue && FitsTerm(mod, peptideSequence[0])){
            var peptide1Copy = peptide1.Copy();
            peptide1Copy.mass += mod.DeltaMass;
            // deduct the fixed terminal modification if present
            if(fixedNtermMod != null)
              peptide1Copy.mass -= fixedNtermMod.DeltaMass;
            peptide1Copy.modifications.NTermModification = mod.Index;
            ret1.Add(peptide1Copy);
          }
        }
        foreach(var peptide1 in ret1){
          ret.Add(peptide1);
        }
      }

      // apply C-term
      if(pos == ModificationPosition.AnyCterm || (pos == ModificationPosition.ProteinCterm && isProteinCterm)){
        var ret2 = new List<ModifiedPeptide>();
        foreach(var peptide1 in ret){
          if(peptide1.modifications.CTermModification == ushort.MaxValue && FitsTerm(mod, peptideSequence[peptideSequence.Length - 1])){
            var peptide1Copy = peptide1.Copy();
            peptide1Copy.mass += mod.DeltaMass;
            // deduct the fixed terminal modification if present
            if(fixedCtermMod != null)
              peptide1Copy.mass -= fixedCtermMod.DeltaMass;
            peptide1Copy.modifications.CTermModification = mod.Index;
            ret2.Add(peptide1Copy);
          }
        }
        foreach(var peptide1 in ret2){
          ret.Add(peptide1);
        }
      }

      return ret.ToArray();
    }

    /// <summary>
    /// Returns true if mod.Sites contains an entry with amino acid '-' or c.
    /// </summary>
    private static bool FitsTerm(Modification modification, char c){
      // A site with '-' fits any terminal residue.
      foreach(var site0 in modification.Sites){
        if(site0.Aa == '-' || site0.Aa == c){
          return true;
        }
      }
      return false;
    }
  }
}
