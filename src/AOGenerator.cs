/*
 * Renders a maze floor into a 128×128 alpha-only texture of black pixels. A byte grid starts fully
 * opaque, then walls, doors, markers and corner blocks are stamped into it as zeros. A separable
 * blur softens the result, and a gamma curve maps it into alpha. AOGenerate allocates the grid
 * that the drawing and blur methods share, so those public helpers only work once AOGenerate has
 * run.
 */
using UnityEngine;
using Amazing.Maze_Generator;

public class AOGenerator {

  const int GRIDSIZE = 128;
  public Texture2D AOGenerate(MazeFloor floor, bool[,] corners, bool demoMode) {
    Texture2D texture = new Texture2D(GRIDSIZE, GRIDSIZE, TextureFormat.Alpha8,false);
    // Every call reallocates the grid, so nothing from an earlier floor carries over.
    _grid = new byte[GRIDSIZE * GRIDSIZE];
    for (int idx=0; idx < _grid.Length; idx++) {
      _grid[idx] = 0xFF;
    }
    // Each cell is a 10-pixel square whose origin is 18 pixels in from the grid edge. For example,
    // a 10-wide floor spans 100 columns, which puts the far border at column 18 + 100 = 118,
    // inside the 128 grid.
    int width = floor.Width * 10;
    int height = floor.Height * 10;

    // The four border lines sit one pixel outside the cell area, running from 17 to 18 + width, so
    // they enclose it completely.
    DrawHorizontalLine(17, 17, width + 2);
    DrawHorizontalLine(17, 18 + height, width + 2);
    DrawVerticalLine(17, 17, height + 2);
    DrawVerticalLine(18 + width, 17, height + 2);

    for (int y = 0; y < floor.Height; y++) {      
      for (int x = 0; x < floor.Width; x++) {
        MazeCell cell = floor.Cells[x][y];
        int xPos = x * 10 + 18;
        int yPos = y * 10 + 18;
        if (cell.HasWall(Direction.Up)) {
          DrawHorizontalLine(xPos, yPos, 10);
        }
        if (cell.HasWall(Direction.Right)) {
          // Right and bottom walls use the cell's last pixel column or row (offset 9), so a
          // neighbouring cell's left or top wall lands on the adjacent pixel.
          DrawVerticalLine(xPos + 9, yPos, 10);
        }
        if (cell.HasWall(Direction.Bottom)) {
          DrawHorizontalLine(xPos, yPos + 9, 10);
        }
        if (cell.HasWall(Direction.Left)) {
          DrawVerticalLine(xPos, yPos, 10);
        }
        // A door adds two 3–4-pixel-wide blocks at each end of the shared edge. They span rows
        // yPos+8 to yPos+11, so they reach two pixels into the neighbouring cell.
        if (cell.bottomDoor != null) {
          DrawHorizontalLine(xPos, yPos+8, 3);
          DrawHorizontalLine(xPos, yPos+9, 4);
          DrawHorizontalLine(xPos, yPos+10, 4);
          DrawHorizontalLine(xPos, yPos+11, 3);
          DrawHorizontalLine(xPos+7, yPos + 8, 3);
          DrawHorizontalLine(xPos+6, yPos + 9, 4);
          DrawHorizontalLine(xPos+6, yPos + 10, 4);
          DrawHorizontalLine(xPos+7, yPos + 11, 3);
        }
        if (cell.rightDoor != null) {
          DrawVerticalLine(xPos + 8, yPos, 3);
          DrawVerticalLine(xPos + 9, yPos, 4);
          DrawVerticalLine(xPos + 10, yPos, 4);
          DrawVerticalLine(xPos + 11, yPos, 3);
          DrawVerticalLine(xPos + 8, yPos+7, 3);
          DrawVerticalLine(xPos + 9, yPos+6, 4);
          DrawVerticalLine(xPos + 10, yPos+6, 4);
          DrawVerticalLine(xPos + 11, yPos+7, 3);
        }
        // Teleporters always get a centre marker, while entrance and exit rooms get one only
        // outside demo mode. The marker is a 6×6 square on rows 2–7 with its four corner pixels
        // left clear.
        if (cell.teleporter != null || (!demoMode && cell.room != null && ((cell.room.Name == RoomDefinition.ExitName || cell.room.Name == RoomDefinition.EntranceName)))) {
          DrawHorizontalLine(xPos + 3, yPos+2, 4);
          for (int idx = 3; idx <= 6; idx++) {
            DrawHorizontalLine(xPos + 2, yPos + idx, 6);
          }
          DrawHorizontalLine(xPos + 3, yPos + 7, 4);
        }
      }
    }
    // draw corners
    for (int y = 0; y <= floor.Height; y++) {
      // Corners index grid intersections, so the array needs at least Width+1 by Height+1 entries.
      // Each set entry stamps a 4×4 block starting two pixels above and left of that cell origin.
      for (int x = 0; x <= floor.Width; x++) {
        if (corners[x,y]) {
          int xPos = x * 10 + 18 -2;
          int yPos = y * 10 + 18 -2;
          DrawHorizontalLine(xPos, yPos++, 4);
          DrawHorizontalLine(xPos, yPos++, 4);
          DrawHorizontalLine(xPos, yPos++, 4);
          DrawHorizontalLine(xPos, yPos, 4);
        }
      }
    }


    BlurBuffer();
    Color[] colors = new Color[GRIDSIZE * GRIDSIZE];
    int colorIdx = 0;
    // Both axes are walked backwards, so grid pixel (127,127) becomes colors[0], which SetPixels
    // places at the texture's bottom-left. The texture is therefore the grid rotated 180 degrees.
    for (int y = GRIDSIZE - 1; y >= 0; y--) {
      for (int x = GRIDSIZE - 1; x >= 0; x--) {
        float raw = _grid[y * GRIDSIZE + x] / 255.0f;
        // Raising to 1.5 darkens mid values, e.g. 0.5 becomes about 0.35, while 0 and 1 stay
        // unchanged.
        float gamma = Mathf.Pow(raw, 1.5f);
        colors[colorIdx++] = new Color(0, 0, 0, gamma);
      }
    }
    texture.SetPixels(colors);
    texture.Apply();
    return texture;
  }

  /// <summary>
  /// Zeroes len consecutive bytes from (x, y). There is no clipping, so a run past column 127
  /// continues at the start of the next row.
  /// </summary>
  public void DrawHorizontalLine(int x, int y, int len) {
    int _start = y * GRIDSIZE + x;    
    int _end = _start + len;
    int _cur = _start;
    while (_cur < _end) {
        _grid[_cur] = 0;
        ++_cur;
      }
  }

  public void DrawVerticalLine(int x, int y, int len) {
    int _start = y * GRIDSIZE + x;
    int _end = _start + len * GRIDSIZE;
    int _cur = _start;
    while (_cur < _end) {
      _grid[_cur] = 0;
      _cur += GRIDSIZE;
    }
  }

  /// <summary>
  /// Applies a 7-tap kernel horizontally into a scratch buffer, then vertically back into the grid.
  /// The taps sum to 508, so dividing by 508 keeps a uniform area at its value: all 255 stays 255.
  /// </summary>
  public void BlurBuffer() {
    byte[] _clone = new byte[_grid.Length];
    int[] kernel = { 20, 50, 120, 128, 120, 50, 20 };
    // Only pixels 4 to 123 on each axis are written, so every ±3 tap stays inside the array.
    for (int y = 4; y < GRIDSIZE-4; y++) {
      for (int x = 4; x < GRIDSIZE-4; x++) {
        int index = y * GRIDSIZE + x;
        int value = 0;
        int sampleIndex = index - 3;
        for (int idx=0; idx < 7; idx++) {
          value += _grid[sampleIndex++] * kernel[idx];
        }
        _clone[index] = (byte)(value / 508);
      }
    }
    for (int y = 4; y < GRIDSIZE-4; y++) {
      for (int x = 4; x < GRIDSIZE-4; x++) {
        int index = y * GRIDSIZE + x;
        int value = 0;
        int sampleIndex = index - GRIDSIZE * 3;
        for (int idx = 0; idx < 7; idx++) {
          value += _clone[sampleIndex] * kernel[idx];
          sampleIndex += GRIDSIZE;
        }
        _grid[index] = (byte)(value / 508);
      }
    }
  }

  /// <summary>
  /// Row-major working buffer indexed y * GRIDSIZE + x, where 255 is untouched and 0 is drawn.
  /// </summary>
  private byte[] _grid;
}
