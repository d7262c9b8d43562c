namespace SkeletonChoice
{
    internal enum SummonMode
    {
        Random,
        Warrior,
        Archer,
        ShieldWarrior
    }

    // Missing, the default, and Random lie below the species: Bear to Boar is a species.
    internal enum SpiritMode
    {
        Missing,
        Random,
        Bear,
        Moose,
        Wolf,
        Boar
    }

    // Other: items that no mode counts, armour among them.
    internal enum EquipmentKind
    {
        Other,
        Bow,
        Sword,
        Shield,
        OtherWeapon
    }
}
