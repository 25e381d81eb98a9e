Shader "Ember/BasinWater" {}
