/*
 * Orders a list of DeltaItem records so that each item comes after the item whose Object_UUID is
 * its ParentObject_UUID. TopologicalSort numbers each distinct UUID through FillDictionaries and
 * builds parent-to-child edges with BuildAdjacencyList. It then runs a three-color depth-first
 * search that pushes a node onto a stack once all its children are finished, and popping that
 * stack gives the order. Null input or a cycle yields null instead of a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Logic;
using NormeVio.Common;

namespace NormeVio.DomainModel.Logic {
    public class RevisionHelper {
        /// <summary>
        /// White means not yet visited, Grey means on the current search path, and Black means
        /// finished and already pushed; a new array starts all White because White is the default
        /// value.
        /// </summary>
        private enum Color {
            White,
            Grey,
            Black
        }

        private static bool DeepFirstSearch(int index, List<DeltaItem> unsortedItems, Color[] colorsOfItems, Stack<int> stackOfItems, List<List<int>> adjacencyList) {
            // Reaching a Grey node again means an edge leads back into the current path, so the
            // graph has a cycle; the true result propagates up and aborts the whole sort.
            if (colorsOfItems[index] == Color.Grey) return true;
            if (colorsOfItems[index] == Color.Black) return false;

            colorsOfItems[index] = Color.Grey;

            for (int i = 0; i < adjacencyList[index].Count; i++) {
                if (DeepFirstSearch(adjacencyList[index][i], unsortedItems, colorsOfItems, stackOfItems, adjacencyList)) return true;
            }

            // A node is pushed only after all its descendants are pushed, so a parent ends up
            // above its children on the stack.
            stackOfItems.Push(index);
            colorsOfItems[index] = Color.Black;
            return false;
        }

        //ПОИСК В ГЛУБИНУ 
        public static List<DeltaItem> TopologicalSort(List<DeltaItem> unsortedItems) {
            if (unsortedItems == null) return null;
            Dictionary<string, int> dicUUIDToIndex = new Dictionary<string, int>();
            Dictionary<int, DeltaItem> dicIndexToDelta = new Dictionary<int, DeltaItem>();
            FillDictionaries(unsortedItems, dicUUIDToIndex, dicIndexToDelta);

            Stack<int> stackOfItems = new Stack<int>(dicUUIDToIndex.Count);
            Color[] colorsOfItems = new Color[dicUUIDToIndex.Count];

            List<List<int>> adjacencyList = BuildAdjacencyList(dicUUIDToIndex, unsortedItems);

            bool IsCycleExist = false;
            // Every index is tried as a start, but Black ones return at once, so in an acyclic
            // graph each node is pushed exactly once.
            for (int i = 0; i < dicUUIDToIndex.Count; i++) {
                IsCycleExist = DeepFirstSearch(i, unsortedItems, colorsOfItems, stackOfItems, adjacencyList);
                if (IsCycleExist) return null;
            }

            List<DeltaItem> sortedItems = new List<DeltaItem>();
            // Worked trace: items A (parent P, object X) and B (parent X, object Y) give indices
            // P=0, X=1, Y=2 and edges 0→1 and 1→2; the push order is 2, 1, 0, and popping gives 0,
            // then A, then B.
            while (stackOfItems.Count > 0) {
                int stackItem = stackOfItems.Pop();
                // Indices that only ever appear as a ParentObject_UUID, such as P in the example,
                // have no DeltaItem, so they are logged and skipped rather than added.
                if (dicIndexToDelta.ContainsKey(stackItem)) {
                    sortedItems.Add(dicIndexToDelta[stackItem]);
                } else {
                    LogWriter.Instance.Write("Топологическая сортировка: Узел не найден в списке!");
                }
            }

            return sortedItems;
        }

        private static void AddToAdjacencyList(List<List<int>> result, int indexOfCurrentNode, int indexOfAnotherNode) {
            if (!result[indexOfCurrentNode].Contains(indexOfAnotherNode)) {
                result[indexOfCurrentNode].Add(indexOfAnotherNode);
            }
        }

        /// <summary>
        /// Инициализация индексов для uuid
        /// </summary>
        private static void FillDictionaries(List<DeltaItem> unsortedItems, Dictionary<string, int> dicUUIDToIndex, Dictionary<int, DeltaItem> dicIndexToDelta) {
            int index = 0;

            foreach (DeltaItem item in unsortedItems) {
                // Indices are assigned in first-seen order, parent before object, giving a
                // contiguous range 0..Count-1 that sizes the color array, the stack and the
                // adjacency list.
                if (!dicUUIDToIndex.ContainsKey(item.ParentObject_UUID)) {
                    dicUUIDToIndex[item.ParentObject_UUID] = index;
                    index++;
                }
                if (!dicUUIDToIndex.ContainsKey(item.Object_UUID)) {
                    dicUUIDToIndex[item.Object_UUID] = index;
                    index++;
                }

                // When several items share an Object_UUID, only the first one is kept as the item
                // for that index.
                if (!dicIndexToDelta.ContainsKey(dicUUIDToIndex[item.Object_UUID])) {
                    dicIndexToDelta[dicUUIDToIndex[item.Object_UUID]] = item;
                }
            }
        }

        //Список смежности
        public static List<List<int>> BuildAdjacencyList(Dictionary<string, int> dicObject_UUIDToIndex, List<DeltaItem> unsortedItems) {
            // Expects every Object_UUID and ParentObject_UUID in the items to be a key of the
            // dictionary, with values 0..Count-1, as FillDictionaries produces them.
            List<List<int>> result = new List<List<int>>(dicObject_UUIDToIndex.Values.Count);
            for (int i = 0; i < dicObject_UUIDToIndex.Values.Count; i++) {
                result.Add(new List<int>());
            }

            int indexOfCurrentNode, indexOfAnotherNode;

            foreach (DeltaItem item in unsortedItems) {
                indexOfCurrentNode = dicObject_UUIDToIndex[item.Object_UUID];
                indexOfAnotherNode = dicObject_UUIDToIndex[item.ParentObject_UUID];

                // The edge goes from the parent's index to the object's index, and
                // AddToAdjacencyList ignores a repeat of the same edge.
                AddToAdjacencyList(result, indexOfAnotherNode, indexOfCurrentNode);
            }
            return result;
        }
    }
}
