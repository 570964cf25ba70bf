/*
 * Enumerations for animal age class, Marbling, cattle sex, feed category, cold and heat stress
 * levels, and the scope an ingredient belongs to.
 */
namespace BeefRation.Core;

public enum AgeClass { Calf, Yearling }

public enum Marbling { Ebf22, Ebf25, Ebf27, Ebf28 }

public enum CattleSex { Bull, Cow, Heifer, Steer }

public enum FeedCategory
{
    Roughage, Silage, Energy, Protein, Byproduct, Residue,
    Commercial, Mineral, Vitamin, Additive, Other
}

public enum ColdStressLevel { None, Severe, Extreme }

public enum HeatStressLevel { None, MildPanting, OpenMouth }

public enum IngredientScope { Base, User, Farm }
