/*
 * Five elements plus neutral, with explicit values 0 to 5.
 */
using UnityEngine;

public enum ExtendedElement
{
    wood = 0,
    water = 1,
    fire = 2,
    shadow = 3,
    light = 4,
    neutral = 5
}
