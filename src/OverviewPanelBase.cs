/*
 * Sorting helpers for panels that list UI components. One is a natural string comparison that
 * orders digit runs by number. The other is an in-place quicksort over a component list, driven by
 * any comparison, which sets each swapped component's forced z-order to its new index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class OverviewPanelBase : UICustomControl
{
    protected static int NaturalCompare(string left, string right)
    {
        // Returns 0 when either string is null, so null compares equal to anything.
        if (left == null || right == null)
            return 0;
        int leftLength = left.Length;
        int rightLength = right.Length;
        int leftIndex = 0;
        int rightIndex = 0;
        // Each pass cuts one chunk from each string, a maximal run of all digits or all
        // non-digits; e.g. "Item10" yields "Item" and then "10".
        while (leftIndex < leftLength && rightIndex < rightLength)
        {
            char leftChar = left[leftIndex];
            char rightChar = right[rightIndex];
            char[] leftChunk = new char[leftLength];
            int leftChunkLength = 0;
            char[] rightChunk = new char[rightLength];
            int rightChunkLength = 0;
            do
            {
                leftChunk[leftChunkLength++] = leftChar;
                ++leftIndex;
                if (leftIndex < leftLength)
                    leftChar = left[leftIndex];
                else
                    break;
            }
            while (char.IsDigit(leftChar) == char.IsDigit(leftChunk[0]));
            do
            {
                rightChunk[rightChunkLength++] = rightChar;
                ++rightIndex;
                if (rightIndex < rightLength)
                    rightChar = right[rightIndex];
                else
                    break;
            }
            while (char.IsDigit(rightChar) == char.IsDigit(rightChunk[0]));
            string leftText = new string(leftChunk);
            string rightText = new string(rightChunk);
            int result;
            // Two digit chunks compare by integer value. Otherwise, including digit against text,
            // they compare as strings.
            if (char.IsDigit(leftChunk[0]) && char.IsDigit(rightChunk[0]))
            {
                int leftNumber = int.Parse(leftText);
                int rightNumber = int.Parse(rightText);
                result = leftNumber.CompareTo(rightNumber);
            }
            else
                result = leftText.CompareTo(rightText);
            if (result != 0)
                return result;
        }
        // When one string runs out and all chunks so far were equal, the shorter string sorts
        // first.
        return leftLength - rightLength;
    }

    public static void Quicksort(IList<UIComponent> elements, Comparison<UIComponent> comp)
    {
        OverviewPanelBase.Quicksort(elements, 0, elements.Count - 1, comp);
    }

    /// <summary>
    /// Partitions around the middle element, swapping pairs from both ends until the indices cross,
    /// then recurses on each side that still spans more than one element.
    /// </summary>
    public static void Quicksort(IList<UIComponent> elements, int left, int right, Comparison<UIComponent> comp)
    {
        int low = left;
        int high = right;
        UIComponent pivot = elements[(left + right) / 2];
        while (low <= high)
        {
            while (comp(elements[low], pivot) < 0)
                ++low;
            while (comp(elements[high], pivot) > 0)
                --high;
            if (low <= high)
            {
                UIComponent temp = elements[low];
                elements[low] = elements[high];
                // Only swapped elements get forceZOrder, set to their new index; elements that
                // never move keep their old value.
                elements[low].forceZOrder = low;
                elements[high] = temp;
                elements[high].forceZOrder = high;
                ++low;
                --high;
            }
        }
        // After the loop high is below low, so the left part is left..high and the right part is
        // low..right.
        if (left < high)
            OverviewPanelBase.Quicksort(elements, left, high, comp);
        if (low >= right)
            return;
        OverviewPanelBase.Quicksort(elements, low, right, comp);
    }
}
