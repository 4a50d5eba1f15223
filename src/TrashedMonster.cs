/*
 * Pairs a PlayerMonster with the UTC time this record was created.
 */
using System;

public class TrashedMonster
{
    public DateTime trashedTime;
    public PlayerMonster monster;

    public TrashedMonster()
    {

    }

    public TrashedMonster(PlayerMonster mon)
    {
        trashedTime = DateTime.UtcNow;
        monster = mon;
    }
}
