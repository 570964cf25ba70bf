/*
 * Immutable value holding six energy figures for one feed.
 */
namespace BeefRation.Core;

public readonly record struct FeedEnergy(double Tdn, double De, double Me, double Nem, double Neg, double Nel);
