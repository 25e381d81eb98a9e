Shader "Ember/WeaponFire" {}
